// Stand-in for a networked audio unit, run by hand: one unit of a named model on an address.
//   dotnet run --project stubs/Device -- "CUT-4" 127.0.0.2
using System;

namespace UnitStandIn
{
    public static class Program
    {
        public static void Main(string[] Args)
        {
            if (Args.Length < 2)
            {
                Console.WriteLine("usage: Device <model> <address>   (models: CDT100 Mk II, CDT100 MK3, CUT-4, CDT3, CDT3 MK2)");
                return;
            }
            using (var Unit = new Unit(Args[0], Args[1]))
            {
                Unit.Start();
                Console.WriteLine("{0} on {1}: control on UDP port {2}, TFTP on port 69. Enter ends it.", Args[0], Args[1], Unit.ControlPort);
                Console.ReadLine();
            }
        }
    }
}
