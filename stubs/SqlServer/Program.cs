// Stand-in for SQL Server, for running and testing RalbeTor here: dotnet run --project stubs/SqlServer -- PORT FILE
using System;
using System.Threading;

var server = new SqlServerStandIn.SqlServer(int.Parse(args[0]), args[1]);
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port);
Thread.Sleep(Timeout.Infinite);
