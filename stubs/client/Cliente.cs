// Stand-in for the game client bin/client.exe, which is outside this project: it only appends its
// working directory to cliente_inicios.txt there, so a run shows that it started and where.
using System;
using System.IO;

class Cliente
{
    static void Main()
    {
        File.AppendAllText("cliente_inicios.txt", Environment.CurrentDirectory + Environment.NewLine);
    }
}
