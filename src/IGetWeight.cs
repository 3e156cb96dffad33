/*
 * COM interface for clients. They connect over TCP or a COM port with a numeric scale type, call
 * Update to read, then call the Current* methods to get the cached results.
 */
using System.Runtime.InteropServices;

namespace CyvoFen
{
    /// <summary>
    /// COM interface of the weight driver.
    /// </summary>
    [Guid("02DCC5D9-90C4-43D7-9D84-5799DBBA408C")]
    [ComVisible(true)]
    public interface IGetWeight
    {
        void ConnectTCP(string IP, int port, int scaleType);
        void ConnectRS(int ComPortNumber, int baundRate, int scaleType);
        double Update();
        void Disconnect();
        double CurrentWeight();
        double CurrentWeightKg();
        string CurrentUnitsOfMeasure();
        bool CurrentStable();
        bool CurrentGross();
    }
}
