// Starts the stand-in for IPM's Atende.Net service: dotnet run --project stubs/ipm_atendenet -- <port> <password>
using System;
using System.Threading;
using ipm_atendenet;

ServidorIpm servidor = new ServidorIpm(int.Parse(args[0]), args[1]);
servidor.Inicia();
Console.WriteLine("IPM Atende.Net (stand-in) em http://127.0.0.1:" + args[0] + "/");
Thread.Sleep(Timeout.Infinite);
