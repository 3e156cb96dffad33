/*
 * Runs a command-line weight read: the first argument picks a serial or TCP link, which is opened
 * with its port, baud or address and a numeric scale type. The program then prints the type the
 * connection settled on and two readings, and disconnects. A driver error prints only the first
 * line of its message and exits with code 1.
 */
using System;
using CyvoFen;

namespace Example
{
    /// <summary>
    /// Reads the weight as a COM caller does: Example.exe tcp IP PORT TYPE | rs COMNUMBER BAUD TYPE
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            try
            {
                GetWeight scale = new GetWeight();
                // Only the exact word "rs" selects serial, taking the COM number, baud and type;
                // any other first argument is treated as TCP with IP, port and type.
                if (args[0] == "rs")
                    scale.ConnectRS(int.Parse(args[1]), int.Parse(args[2]), int.Parse(args[3]));
                else
                    scale.ConnectTCP(args[1], int.Parse(args[2]), int.Parse(args[3]));
                Console.WriteLine("ScaleType: " + scale.ScaleType);
                // Each Update fetches a new reading, and the Current getters report on that latest
                // reading.
                for (int i = 0; i < 2; i++)
                {
                    double weight = scale.Update();
                    Console.WriteLine("Weight: " + weight + "; Kg: " + scale.CurrentWeightKg() + "; Units: " + scale.CurrentUnitsOfMeasure()
                        + "; Stable: " + scale.CurrentStable() + "; Gross: " + scale.CurrentGross());
                }
                scale.Disconnect();
                return 0;
            }
            catch (GetWeight.DriverCASException e)
            {
                // Messages may span several lines; only the first is shown.
                Console.WriteLine(e.Message.Split('\n')[0]);
                return 1;
            }
        }
    }
}
