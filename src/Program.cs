using System;

namespace PelriLin
{
    class Program
    {
        /// <summary>
        /// Runs the server until a line is read from standard input.
        /// </summary>
        static void Main(string[] args)
        {
            Server server = new Server();
            server.Run();
            Console.ReadLine();
            server.Stop();
        }
    }
}
