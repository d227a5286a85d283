// Starts one of the terminal stand-ins (not the library) and serves until it is ended:
//   zvt <port>      ZVT payment terminal on 127.0.0.1:<port>
//   zvt-serial      ZVT payment terminal on a pseudo-terminal, whose /dev/pts path it prints
//   posmate         Posmate card reader on a pseudo-terminal, whose /dev/pts path it prints
//   firstdata       First Data terminal on a pseudo-terminal, whose /dev/pts path it prints
using System;
using System.Threading;

namespace TerminalStubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            switch (args.Length > 0 ? args[0] : "")
            {
                case "zvt":
                case "zvt-serial":
                    using (ZvtTerminal terminal = new ZvtTerminal())
                    {
                        if (args[0] == "zvt")
                        {
                            int port = args.Length > 1 ? int.Parse(args[1]) : 0;
                            Console.WriteLine(terminal.ListenTcp(port));
                        }
                        else
                        {
                            Console.WriteLine(terminal.OpenSerial());
                        }
                        // Serves until Enter or the end of stdin.
                        Console.ReadLine();
                    }
                    return 0;
                // posmate: Posmate stand-in
                case "posmate":
                    // "posmate swiped" presents a swiped card, otherwise a chip card.
                    using (PosmateTerminal posmate = new PosmateTerminal())
                    {
                        if (args.Length > 1 && args[1] == "swiped")
                        {
                            posmate.Card = PosmateTerminal.CardKind.Swiped;
                        }
                        Console.WriteLine(posmate.Path);
                        Console.Out.Flush();
                        while (Console.In.ReadLine() != null)
                        {
                        }
                    }
                    return 0;
                // firstdata: First Data stand-in
                case "firstdata":
                    using (FirstDataTerminal firstData = new FirstDataTerminal())
                    {
                        Console.WriteLine(firstData.Path);
                        Console.Out.Flush();
                        while (Console.In.ReadLine() != null)
                        {
                        }
                    }
                    return 0;
                default:
                    Console.Error.WriteLine("usage: zvt <port> | zvt-serial | posmate | firstdata");
                    return 1;
            }
        }
    }
}
