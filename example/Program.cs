// Sends each line typed, exactly as typed, to the PABX and prints the reply; plug-in and removal
// are printed as they happen. End of input (Ctrl+D) stops listening and ends.
using System;
using USBShared;

var conexao = new ConexaoUSB(
    status => Console.WriteLine("Evento: " + status),
    log => Console.WriteLine("Log: " + log),
    bilhete => Console.WriteLine("Bilhete: " + bilhete));
Console.WriteLine("DispositivoConectado: " + ConexaoUSB.DispositivoConectado());

string comando;
while ((comando = Console.ReadLine()) != null)
{
    Console.WriteLine("Resposta recebida: " + conexao.EnviaComando(comando));
}
conexao.ReleaseInterface();
