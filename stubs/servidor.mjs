// Sustituto: aquí iría la aplicación Studio, otro programa que no forma parte de este proyecto.
// El runtime/node.exe del paquete es también un sustituto (stubs/node) y no ejecuta este archivo:
// solo comprueba que el lanzador se lo pasa.
