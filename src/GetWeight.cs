/*
 * Reads weights from a scale connected over a serial port or TCP, using one of several byte
 * protocols. ConnectRS or ConnectTCP closes any earlier connection, opens a new one and keeps its
 * stream in a field that every protocol reader shares. When the type is Auto, the connect step
 * probes each protocol through Update. Update picks the reader for the current type. Each reader
 * parses ASCII digits from the scale's reply and stores the weight, stability, net flag and units,
 * which the Current* methods return later. The constructor runs a HASP key check whose result is
 * kept in static fields, and Update adds 1 to every reading while that check has failed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.IO.Ports;
using System.Globalization;
using System.Text;

using Aladdin.HASP;

namespace CyvoFen
{
    /// <summary>
    /// The fixed Guid and ComVisible attribute expose this class to COM clients under a stable
    /// class id, through the IGetWeight interface.
    /// </summary>
    [Guid("5CE6D10C-724A-4EAA-A323-524ED7C6C04E")]
    [ComVisible(true)]
    public class GetWeight : IGetWeight
    {
        private static bool m_blNoHasp = false; 
        private enum HaspStatus { NoDefine = 0, NotCheck, Ok, Failure };
        /// <summary>
        /// Static, so all instances share it, and each new instance overwrites it with the result
        /// of its own key check. Update only looks for the Failure value.
        /// </summary>
        private static HaspStatus m_Hasp = HaspStatus.NoDefine;
        private static DateTime m_dtHasp = DateTime.MinValue; //таймер ложной сработки хаспа...
        private static int m_iHaspOperationCount = 0;
        /// <summary>
        /// Exception for class GetWeight.
        /// </summary>
        public class DriverCASException : Exception
        {
            /// <summary>
            /// The connect, update and disconnect paths pass this type through unchanged. They turn
            /// any other exception into this type, with the original exception's ToString() as the
            /// message.
            /// </summary>
            public DriverCASException(string s)
                : base(s)
            {
            }
        };
        /// <summary>
        /// Read/write timeout in milliseconds. It is applied only when a port or socket is opened,
        /// so SetTimeout affects later connections, and UpdateDB2 also sleeps this long after
        /// sending its request.
        /// </summary>
        int timeout = 50;
        /// <summary>
        /// Update's loop runs retry times, which is once. Because retry - 1 is 0, the catch blocks
        /// in ConnectRS and Update rethrow on the first failure.
        /// </summary>
        const int retry = 1;
        /// <summary>
        /// An empty value means the last connection was serial, and Reopen uses this to choose
        /// between ConnectRS and ConnectTCP.
        /// </summary>
        string saveIP = "";
        /// <summary>
        /// Stays "no" until a reader sets it. CurrentWeightKg returns -1 for it.
        /// </summary>
        string unitsOfMeasure = "no";
        private TcpClient tcpClient;
        private SerialPort serialPort;
        private Stream stream;
        /// <summary>
        /// Protocol used for the next read. It changes during auto-detection and after a failed
        /// read in Auto mode.
        /// </summary>
        private ScaleType type;
        /// <summary>
        /// The type asked for at connect time. Update checks it for Auto to decide whether to move
        /// on to another protocol after a failure.
        /// </summary>
        private ScaleType m_ScaleType;
        private int savePort;
        private int saveBaundRate;
        private bool m_blProtocolError;
        private double curWeight;
        private bool stable;
        private bool netto;
        /// <summary>
        /// The previous reading. Most readers set stable to true only when two readings in a row
        /// are exactly equal, for example 12.5 followed by 12.5.
        /// </summary>
        private double dbLastWeight;
        DateTime dtDebug = DateTime.MinValue; //время записи отладочных данных
        /// <summary>
        /// Create object GetWeight.
        /// </summary>
        public GetWeight()
        {
            //Проверка на подлинность(Hasp)...
            CheckKey_HASP();
        }
        /// <summary>
        /// Property. Return true - connected, false - disconect.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                // Each connect path calls Disconnect first, so at most one of the two transports
                // is held at a time.
                if (IsTcpConnected || IsRsConnected)
                    return true;
                return false;
            }
        }
        /// <summary>
        /// Property. Return true - TCP connected, false - TCP disconect.
        /// </summary>
        public bool IsTcpConnected
        {
            get
            {
                if (tcpClient == null)
                    return false;
                // TcpClient.Connected reports the state as of the last socket operation, so a peer
                // that has dropped can still show true until a read or write fails.
                return tcpClient.Connected;
            }
        }
        /// <summary>
        /// Property. Return true - RS232 connected, false - RS232 disconect.
        /// </summary>
        public bool IsRsConnected
        {
            get
            {
                if (serialPort == null)
                    return false;
                return serialPort.IsOpen;
            }
        }
        /// <summary>
        /// Property. Protocol type set connect scale.
        /// </summary>
        public ScaleType ScaleType
        {
            get
            {
                // Returns the detected protocol once auto-detection has settled on one, not
                // necessarily the value passed to the connect method.
                return type;
            }
        }
        /// <summary>
        /// Set timeout read/write data on port.
        /// </summary>
        /// <param name="_timeout">86ms-стандарт. Не менее 50ms</param>
        public void SetTimeout(int _timeout)
        {
            // The value is not checked. It only takes effect on the next connect and on the DB2
            // wait.
            timeout = _timeout;
        }
        /// <summary>
        /// Reopen connection.
        /// </summary>
        public void Reopen()
        {
            // The current, possibly detected, type is passed back in, so a reopened connection
            // skips probing when a protocol was already found.
            if (saveIP == "")
            {
                Disconnect();
                ConnectRS(savePort, saveBaundRate, (int)ScaleType);
            }
            else
            {
                Disconnect();
                ConnectTCP(saveIP, savePort, (int)ScaleType);
            }
        }
        /// <summary>
        /// Connect to RS232.
        /// </summary>
        /// <param name="port">Number of COM port.</param>
        /// <param name="scaleType">Scale type.</param>
        /// <param name="baundRate">Baund rate.</param>
        public void ConnectRS(int port, int baundRate, int scaleType)
        {
            // The settings are stored before the attempt so that Reopen can repeat the same
            // connection even if this one fails.
            savePort = port;
            saveBaundRate = baundRate;
            saveIP = "";

            // Each attempt waits 128 ms first. The port name is built from the number, so 3
            // becomes "COM3".
            for (int i = 0; i <= retry; i++)
                try
                {
                    System.Threading.Thread.Sleep(128);
                    ConnectRS232("COM" + port, (ScaleType)scaleType, baundRate);
                    break;
                }
                catch (Exception ex)
                {
                    if (i >= retry - 1)
                        throw ex;
                }

        }

        /// <summary>
        /// The SerialPort keeps its default framing of 8 data bits, no parity and one stop bit.
        /// UpdateMWP may later switch it to 7E1 and back.
        /// </summary>
        private void ConnectRS232(string port, ScaleType scaleType, int baundRate)
        {
            try
            {
                // Closing first makes sure a new connection never leaves an old socket or port
                // open alongside it.
                Disconnect();
                type = scaleType;
                m_ScaleType = scaleType;

                serialPort = new SerialPort(port, baundRate);

                serialPort.ReadTimeout = timeout;
                serialPort.WriteTimeout = timeout;
                // DTR and RTS are raised as soon as the port opens.
                serialPort.DtrEnable = true;
                serialPort.RtsEnable = true;
                serialPort.Open();

                // The protocol readers use this stream for all reads and writes, so it must be set
                // before AutoSelectType runs.
                stream = serialPort.BaseStream;

                AutoSelectType();
            }
            catch (Exception e)
            {
                if (e is DriverCASException)
                    throw e;
                throw new DriverCASException(e.ToString());
            }
        }

        /// <summary>
        /// Connect to TCP/IP.
        /// </summary>
        /// <param name="ip">IP addres.</param>
        /// <param name="port">Port number.</param>
        /// <param name="scaleType">Scale type.</param>
        public void ConnectTCP(string ip, int port, int scaleType)
        {
            // IPAddress.Parse runs here, outside the overload's try block, so a malformed address
            // string throws FormatException rather than DriverCASException.
            savePort = port;
            saveIP = ip;
            // The TCP connect attempt is given a fixed limit of 10000 ms.
            ConnectTCP(new IPEndPoint(IPAddress.Parse(ip), port), (ScaleType)scaleType, 10000);
        }

        private void ConnectTCP(string ip, int port, ScaleType scaleType, int userTimeout)
        {
            ConnectTCP(new IPEndPoint(IPAddress.Parse(ip), port), scaleType, userTimeout);
        }

        /// <summary>
        /// Connect to scales
        /// </summary>
        public void ConnectTCP(IPEndPoint ip, ScaleType scaleType, int userTimeout)
        {
            // The endpoint is saved here too, so connections made through this overload can also
            // be reopened.
            savePort = ip.Port;
            saveIP = ip.Address.ToString();
            try
            {
                Disconnect();
                type = scaleType;
                m_ScaleType = scaleType;
                tcpClient = new TcpClient();
                tcpClient.ReceiveTimeout = timeout;
                tcpClient.SendTimeout = timeout;
                // BeginConnect starts the connect without waiting. The loop below then polls
                // IsCompleted without sleeping until the connect finishes or userTimeout is
                // exceeded.
                IAsyncResult result = tcpClient.BeginConnect(ip.Address, ip.Port, null, tcpClient);
                DateTime t = DateTime.Now;
                // With userTimeout 10000, a connect still pending after 10 s throws "User
                // timeout!", which the outer catch wraps.
                while (!result.IsCompleted)
                    if (DateTime.Now.Subtract(t).TotalMilliseconds > userTimeout)
                        throw new Exception("User timeout!");
                try
                {
                    // EndConnect raises any socket error from the attempt. It is replaced with a
                    // fixed message, so the socket error's details are not kept.
                    tcpClient.EndConnect(result);
                }
                catch
                {
                    throw new Exception("Connect scale fail!");
                }
                stream = tcpClient.GetStream();

                if (stream == null)
                    throw new Exception("Connect scale fail!");

                // This only has an effect when Auto was requested.
                AutoSelectType();
            }
            catch (Exception e)
            {
                if (e is DriverCASException)
                    throw e;
                throw new DriverCASException(e.ToString());
            }
        }
        /// <summary>
        /// Автоматическое определение типа весов.
        /// </summary>
        private void AutoSelectType()
        {
            // Tries CI_UNIVERSAL through DB2 in numeric order by running a real Update for each,
            // and keeps the first type whose read succeeds. No exception leaves this method when
            // every probe fails.
            if (type == ScaleType.Auto)
            {
                for (int i = 1; i <= (int)ScaleType.DB2; i++)
                {
                    try
                    {
                        type = (ScaleType)i;
                        Update(); //действенный метод по проверке..
                    }
                    catch
                    {
                        // If the DB2 probe fails as well, Update's catch has already moved type
                        // from DB2 to CI_UNIVERSAL. This test is then false, the loop ends at its
                        // bound and type is left at CI_UNIVERSAL.
                        if (type == ScaleType.DB2) // не нашел весов.
                        {
                            return;
                        }
                        continue;
                    }
                    break;
                }
            }
        }
        /// <summary>
        /// Disconnect from scales.
        /// </summary>
        public void Disconnect()
        {
            // The stream field is not cleared here. Update's null check on both transports is what
            // stops reads after a disconnect.
            try
            {
                if (tcpClient != null)
                {
                    tcpClient.Close();
                    tcpClient = null;
                }
                if (serialPort != null)
                {
                    serialPort.Close();
                    serialPort = null;
                }
            }
            catch (Exception e)
            {
                if (e is DriverCASException)
                    throw e;
                throw new DriverCASException(e.ToString());
            }
        }
        /// <summary>
        /// Send request and return weight from scales.
        /// </summary>
        public double Update()
        {
            // m_blProtocolError is true only when an attempt in this call failed and a later one
            // returned.
            int iProtocolErrorCount = 0;
            double res = 0.0;

            m_blProtocolError = false;
            // Runs once while retry is 1.
            for (int i = 0; i < retry; i++)
                try
                {
                    // Pauses 24 ms (0x18) before each attempt.
                    System.Threading.Thread.Sleep(0x18);
                    if (tcpClient == null && serialPort == null)
                        throw new DriverCASException("Не был вызван метод Connect перед вызовом метода Update.");
                    // Each case's reader updates curWeight and the related fields itself. The Auto
                    // case first detects a type and then calls Update again with it.
                    switch (type)
                    {
                        case ScaleType.CI_UNIVERSAL:
                            res = UpdateCI(); break;
                        case ScaleType.DB2_NEW:
                            res = UpdateDB2_NEW(); break;
                        case ScaleType.ADH15:
                            res = UpdateADH15(); break;
                        case ScaleType.MWP:
                            res = UpdateMWP(); break;
                        case ScaleType.DB2:
                            res = UpdateDB2(); break;
                        case ScaleType.Auto:
                            AutoSelectType();
                            res = Update(); break;
                    }
                    // When the key check failed, 1 is added to both the returned value and
                    // curWeight, so a reading of 12.5 is reported as 13.5.
                    if (m_Hasp != HaspStatus.NotCheck)
                        if (m_Hasp == HaspStatus.Failure)
                        {
                            res += 1;
                            curWeight = res;
                        }
                    if (iProtocolErrorCount > 0)
                        m_blProtocolError = true;
                    else
                        m_blProtocolError = false;

                    return res;
                }
                catch (Exception e)
                {
                    iProtocolErrorCount++;
                    if (i >= retry - 1)
                    {
                        // In Auto mode a failed read moves on to the next protocol for the
                        // following call, wrapping from DB2 back to CI_UNIVERSAL.
                        if (m_ScaleType == ScaleType.Auto)
                            if (type == ScaleType.DB2)
                                type = ScaleType.CI_UNIVERSAL;
                            else
                                type = type + 1;

                        if (e is DriverCASException)
                            throw e;
                        else
                            throw new DriverCASException(e.ToString());
                    }
                }
            // just to shut compiler
            throw new DriverCASException("Системная ошибка!");
        }



        /// <summary>
        /// Return current weigth on scales.
        /// </summary>
        /// <returns>Weigth on scales.</returns>
        public double CurrentWeight()
        {
            // Returns the value stored by the last successful Update without reading the scale
            // again.
            return curWeight;
        }

        /// <summary>
        /// Return current weigth in kilograms, -1 if units of measure are unknown.
        /// </summary>
        public double CurrentWeightKg()
        {
            // The match ignores case, so ADH15's "Kg" counts as kilograms. Example: 1500 in "G"
            // gives 1.5, and 2 in "T" gives 2000.
            if (unitsOfMeasure.ToUpper() == "G")
                return curWeight / 1000.0; //gram
            if (unitsOfMeasure.ToUpper() == "KG")
                return curWeight;
            if (unitsOfMeasure.ToUpper() == "T")
                return curWeight * 1000.0; //ton
            // Any other string gives -1, including the initial "no", an empty string and ADH15's
            // "??".
            return -1;
        }

        /// <summary>
        /// Return current units of measure.
        /// </summary>
        public string CurrentUnitsOfMeasure()
        {
            return unitsOfMeasure;
        }

        /// <summary>
        /// Return current status stability scales.
        /// </summary>
        public bool CurrentStable()
        {
            // For DB2 this is always true. For the other readers it is true when the reading
            // equals the previous one.
            return stable;
        }

        /// <summary>
        /// Return current gross.
        /// </summary>
        public bool CurrentGross()
        {
            // MWP and CI set netto from byte 3 of the frame and DB2 clears it. DB2_NEW and ADH15
            // leave it as it was.
            return !netto;
        }
        /// <summary>
        /// Return number of bytes available to read.
        /// </summary>
        private int GetLenBuf()
        {
            // The serial port takes priority. Callers only reach this after Update has checked
            // that one of the two transports exists.
            if (serialPort != null)
                return serialPort.BytesToRead;
            return tcpClient.Available;
        }
        /// <summary>
        /// 6.06.2023
        /// Поиск измерительной единицы в пакете данных. К примеру 'kg'
        /// </summary>
        private string GetMeasureFromPackage(byte[] bBuff, int iBuffLen)
        {
            // Looks for a unit after the last digit in the buffer and returns "KG", "G" or "T" for
            // the first match, "?" when digits are found but no unit, and "" when there is no
            // digit or an exception occurs. It also clears the unitsOfMeasure field.
            int i;
            int iLastDigit;
            bool blFindG;
            bool blFindKG;
            bool blFindT;
            string stMeasure;

            try
            {
                unitsOfMeasure = "";
                iLastDigit = -1;
                // The backward scan stops before index 0, so a digit only at position 0 is not
                // found.
                for (i = iBuffLen - 1; i > 0; i--)
                    if (bBuff[i] >= 0x30 && bBuff[i] <= 0x39) //пример: "12.1234kg" И "0211225006G" где 0211225006 на какой-то счетчик и прочие данные - нет эталона!!!
                    {
                        iLastDigit = i;
                        break;
                    }
                if (iLastDigit > -1)
                {
                    blFindG = false;
                    blFindKG = false;
                    blFindT = false;
                    // "12.1234kg" has its last digit at index 6, then 'k' followed by 'g' gives
                    // "KG". In "0211225006G" the 'G' gives "G".
                    for (i = iLastDigit + 1; i < iBuffLen; i++)
                    {
                        if (((char)bBuff[i]).ToString().ToUpper() == "K")
                        {
                            if (i + 1 <= iBuffLen)
                                if (((char)bBuff[i + 1]).ToString().ToUpper() == "G")
                                {
                                    blFindKG = true;
                                    break;
                                }
                        }
                        else if (((char)bBuff[i]).ToString().ToUpper() == "G")
                            blFindG = true;
                        else if (((char)bBuff[i]).ToString().ToUpper() == "T")
                            blFindT = true;
                    }
                    stMeasure = "?";
                    if (blFindKG)
                        stMeasure = "KG";
                    else if(blFindG) 
                        stMeasure = "G";
                    else if (blFindT)
                        stMeasure = "T";
                    return stMeasure;
                }
            }
            catch
            {
            }
            stMeasure = "";
            return stMeasure;
        }
        /// <summary>
        /// Наличие потока данных...
        /// </summary>
        private bool IsDataStreaming()
        {
            // Drains whatever is buffered, then polls every 8 ms for up to 600 ms until at least
            // 22 bytes (0x16) are waiting. True means the scale sends data without being asked.
            // MWP and CI need this, and the request/response readers DB2, DB2_NEW and ADH15 refuse
            // to run when it is true.
            int iRBytes = 0;
            byte[] abBuff = null;
            DateTime dtStartTest = DateTime.MinValue;
            bool blGetData = false;
            bool blRes = false;
            //тест с потоком данных..
            iRBytes = GetLenBuf();
            if (iRBytes > 0)
            {
                abBuff = new byte[iRBytes];
                stream.Read(abBuff, 0, iRBytes);
            }
            dtStartTest = DateTime.Now;
            do
            {
                System.Threading.Thread.Sleep(0x8);
                iRBytes = GetLenBuf();
                if (iRBytes >= 0x16)
                {
                    blGetData = true;
                    break;
                }
            } while (DateTime.Now.Subtract(dtStartTest).TotalMilliseconds < 600);
            if (blGetData)
                blRes = true;
            return blRes;
        }
        /// <summary>
        /// Make request MWP.
        /// </summary>
        private double UpdateMWP()
        {
            // Reads a line-based frame from a scale that sends on its own. The weight comes from
            // bytes 6 to 13, the net flag from byte 3 and the units from bytes 14 and 15.
            try
            {
                DateTime dtPackageLastTime = DateTime.Now;
                byte[] bBuffer = new byte[64];
                int iReadByte = 0;
                int iReadLen = 0;
                int iReadPackLen = 0;
                bool blBeginPackage;
                char ch;
                string stWeight;
                double res = 0;
                bool blData;

                //поток данных?
                blData = IsDataStreaming();
                if (!blData)
                    throw new DriverCASException("..?");

                // Buffered bytes are discarded so the frame scan starts on fresh data.
                iReadLen = GetLenBuf();
                if (iReadLen > 0)
                {
                    byte[] abBuff = new byte[iReadLen + 1];
                    stream.Read(abBuff, 0, iReadLen);
                }
                blBeginPackage = false;
                iReadByte = 0;
                iReadPackLen = 0;
                dtPackageLastTime = DateTime.Now;
                // Bytes are read one at a time. The first CR LF only syncs the scan and resets the
                // index, and the second CR LF ends the frame.
                while (true)
                {
                    System.Threading.Thread.Sleep(0x8);
                    // The read fails if no byte is waiting and none has arrived for 128 ms.
                    if (GetLenBuf() == 0)
                        if (DateTime.Now.Subtract(dtPackageLastTime).TotalMilliseconds >= 128)
                            throw new DriverCASException("Error MWP: No Get Data From Scale.");
                    bBuffer[iReadByte] = (byte)stream.ReadByte();
                    iReadByte++;
                    if (iReadByte > 2)
                        if (bBuffer[(iReadByte - 2)] == 0x0D && bBuffer[(iReadByte - 1)] == 0x0A)
                            if (blBeginPackage)
                            {
                                break;
                            }
                            else
                            {
                                iReadByte = 0;
                                iReadPackLen = 0;
                                blBeginPackage = true;
                            }
                    // More than 32 bytes since the sync without a closing CR LF is treated as an
                    // unknown data stream.
                    if (iReadPackLen >= 32)
                        throw new DriverCASException("никак не узнаю поток данных...");
                    dtPackageLastTime = DateTime.Now;
                    iReadPackLen++;
                }
                // Overwrites the CR that ends the frame.
                bBuffer[iReadByte - 2] = 0;
                // Only frames with at least 14 bytes before CR LF are parsed. Shorter ones return
                // 0 and leave the stored state unchanged.
                if (iReadByte - 3 >= 13)
                {
                    stWeight = "";
                    // Only digits, '-' and the decimal mark are kept, with a comma turned into a
                    // dot, so "  12,50" gives "12.50" and 12.5. An empty result makes double.Parse
                    // throw, which is reported as an error.
                    for (iReadByte = 6; iReadByte < 14; iReadByte++)
                    {
                        ch = (char)bBuffer[iReadByte];
                        if (ch >= '0' && ch <= '9' || ch == '-')
                            stWeight += ch;
                        if (ch == ',' || ch == '.')
                            stWeight += ".";
                    }
                    res = double.Parse(stWeight, CultureInfo.InvariantCulture);
                    curWeight = res;
                    if (res == dbLastWeight)
                        stable = true;
                    else
                        stable = false;
                    dbLastWeight = res;

                    netto = false;
                    if (bBuffer[3] == 'N') netto = true;
                    unitsOfMeasure = "";
                    // The two unit bytes are trimmed and uppercased, so "kg" becomes "KG".
                    unitsOfMeasure += ((char)bBuffer[14]).ToString();
                    unitsOfMeasure += ((char)bBuffer[15]).ToString();
                    unitsOfMeasure = unitsOfMeasure.ToUpper().Trim();
                }
                return res;
            }
            catch (Exception ex)
            {
                //Определение ошибки(p.6 из REL2-E.pdf):
                if (serialPort != null)
                {
                    // On any serial failure the framing switches between 8N1 and 7E1, so the next
                    // attempt tries the other one. Baud rate and stop bits are not changed.
                    if (serialPort.DataBits == 8 && serialPort.Parity == Parity.None)
                    { //7E1 то есть 7 бит, Parity Even, 1 Stop bit 
                        serialPort.DataBits = 7;
                        serialPort.Parity = Parity.Even;
                    }
                    else if (serialPort.DataBits == 7 && serialPort.Parity == Parity.Even)
                    { //8N1 то есть 8 бит, Parity None, 1 Stop bit 
                        serialPort.DataBits = 8;
                        serialPort.Parity = Parity.None;
                    }
                }

                // The error is also written to the console before it is rethrown.
                Console.WriteLine("\nMWP:" + ex.ToString() + "\n");
                if (ex is DriverCASException)
                    throw ex;
                throw new DriverCASException(ex.ToString());
            }
        }

        /// <summary>
        /// Reads a frame from a scale that sends on its own. The frame starts after a CR LF and
        /// must be 20 to 22 bytes long. Net flag and units come from fixed positions in that frame.
        /// </summary>
        private double UpdateCI()
        {
            DateTime dtStartTest = DateTime.Now;
            bool blData;
            bool blStartString = false;
            bool blSyncString = false;
            int iWeightPos = 0;
            int iCleanBuffer = 0;
            char ch;
            byte bLast = 0;
            byte bCur = 0;
            byte[] bBuffer = new byte[0x16];
            byte[] bTmp = new byte[0x16];
            string stWeight;
            double dWeight = 0;
            DateTime dLog;
            TimeSpan sLog;
            try
            {
                blData = IsDataStreaming();
                if (!blData)
                    throw new DriverCASException("..?");

                // Empties the receive buffer one byte at a time and stops early if a read throws.
                while (GetLenBuf() > 0)
                {
                    try { stream.ReadByte(); iCleanBuffer++; }
                    catch { break; }
                }
                if (iCleanBuffer > 0)
                {
                    iCleanBuffer = 0;
                }

                // Waits up to 600 ms until 66 bytes (0x42), three times the 22-byte frame buffer,
                // are buffered, and throws otherwise.
                dtStartTest = DateTime.Now;
                do
                {
                    System.Threading.Thread.Sleep(1);
                    if (GetLenBuf() >= 0x42)
                    {
                        dLog = DateTime.Now;
                        sLog = dLog.Subtract(dtStartTest);
                        sLog.ToString(); //debug
                        blStartString = true;
                        break;
                    }
                    dLog = DateTime.Now;
                    sLog = dLog.Subtract(dtStartTest);
                } while (sLog.TotalMilliseconds < 600);

                if (!blStartString)
                    throw new DriverCASException("Error get data from CAS 22 protocol.");
                // Skips bytes up to the first CR LF, then copies bytes into bTmp until the next CR
                // LF or until 22 bytes are stored. iCleanBuffer now counts the copied bytes,
                // including the CR LF. The loop also stops when the buffer runs dry.
                while (true)
                {
                    if (GetLenBuf() <= 0)
                        break;
                    bCur = (byte)stream.ReadByte();
                    if (!blSyncString)
                    {
                        if (bLast == 0x0D && bCur == 0x0A)
                            blSyncString = true;
                    }
                    else
                    {
                        iCleanBuffer++;
                        bTmp[iWeightPos] = bCur;
                        if (iWeightPos == bTmp.Length - 1)
                            break;
                        iWeightPos++;
                        if (bLast == 0x0D && bCur == 0x0A)
                            break;
                    }
                    bLast = bCur;
                }
                Encoding.GetEncoding(1251).GetString(bTmp, 0, iCleanBuffer);

                // A count outside 20 to 22, for example 12 when the line was cut short, is treated
                // as a missing line end.
                if (iCleanBuffer < 20 || iCleanBuffer > 22)
                    throw new DriverCASException("Error update CI protocol. No found end string.");

                stWeight = "";
                iWeightPos = 0;
                // Every digit, '-' and '.' in the 22-byte buffer is joined in order, wherever it
                // sits in the frame.
                for (; iWeightPos < bTmp.Length; iWeightPos++)
                {
                    ch = (char)bTmp[iWeightPos];
                    if (ch >= '0' && ch <= '9' || ch == '-')
                        stWeight += ch;
                    if (ch == '.')
                        stWeight += ".";
                }

                dWeight = double.Parse(stWeight, CultureInfo.InvariantCulture);
                curWeight = dWeight;
                if (dWeight == dbLastWeight)
                    stable = true;
                else
                    stable = false;
                dbLastWeight = dWeight;
                netto = false;
                if (bTmp[3] == 'N') netto = true;
                unitsOfMeasure = "";
                // The units come from bytes 18 and 19, trimmed and uppercased.
                unitsOfMeasure += ((char)bTmp[18]).ToString();
                unitsOfMeasure += ((char)bTmp[19]).ToString();
                unitsOfMeasure = unitsOfMeasure.ToUpper().Trim();

                return dWeight;
            }
            catch (Exception e)
            {
                if (e is DriverCASException)
                    throw e;
                throw new DriverCASException(e.ToString());
            }
        }
        /// <summary>
        /// Make request DB2 SOH, STX, SMT1, *, Data x 11, EOT, ACK.
        /// </summary>
        private double UpdateDB2()
        {
            // Sends a fixed 8-byte request, waits timeout ms and expects one 16-byte reply
            // starting with 0x01 0x02. It always reports kilograms, stable and gross.
            try
            {
                List<byte> data = new List<byte>();

                data.Add(0x01);
                data.Add(0x02);
                data.Add(0x01);
                data.Add(0xF2);
                data.Add(0xE2);
                data.Add(0x03);
                data.Add(0x04);
                data.Add(0x07);

                byte[] buff = new byte[16];

                int readLen = 0;
                double res = 0;

                // A scale that sends on its own is not polled by this protocol.
                if (IsDataStreaming())
                    throw new DriverCASException("..?");

                try
                {
                    // Reads single bytes until Read returns 0 or throws. On a port or socket with
                    // a read timeout, that exception is what ends the loop.
                    while (stream.Read(buff, 0, 1) != 0)
                        ; // clean buffer
                }
                catch
                {
                }
                // The request is written and flushed, then the thread sleeps for timeout ms so the
                // reply can arrive before the single read.
                stream.Write(data.ToArray(), 0, data.Count);
                stream.Flush();
                System.Threading.Thread.Sleep(timeout);
                // The whole reply must come from this one Read, so a reply split across two reads
                // is rejected.
                readLen = stream.Read(buff, 0, buff.Length);
                if (readLen != buff.Length || buff[0] != 1 || buff[1] != 2)
                    throw new DriverCASException("Error update DB2 protocol. No found b[0] = SOH.\n LEN:" + readLen);

                string stWeight = "";
                // Bytes 3 to 13 hold the value, which is read as hundredths: "0001250" gives 1250
                // and then 12.5 kg.
                for (int i = 3; i < 14; i++)
                {
                    char ch = (char)buff[i];
                    if (ch >= '0' && ch <= '9' || ch == '-')
                        stWeight += ch;
                    if (ch == ',' || ch == '.')
                        stWeight += ".";
                }

                res = double.Parse(stWeight, CultureInfo.InvariantCulture) / 100;
                curWeight = res;
                unitsOfMeasure = "KG";
                stable = true;
                netto = false;

                return res;
            }
            catch (Exception e)
            {
                if (e is DriverCASException)
                    throw e;
                throw new DriverCASException(e.ToString());
            }
        }
        /// <summary>
        /// Make request DB2_NEW SOH, STX, 0x11
        /// </summary>
        private double UpdateDB2_NEW()
        {
            // Sends 0x05 0x11 and expects a 16-byte reply starting 6, 1, 2, with the value in
            // bytes 4 to 10 and the units in bytes 11 and 12. The net flag is not touched.
            try
            {
                List<byte> data = new List<byte>();
                byte[] buff = new byte[16];
                int readLen = 0;
                double res = 0;

                // Like DB2, this protocol only polls a scale that is silent.
                if (IsDataStreaming())
                    throw new DriverCASException("..?");

                readLen = GetLenBuf();
                if (readLen > 0)
                {
                    byte[] abBuff = new byte[readLen + 1];
                    stream.Read(abBuff, 0, readLen);
                }

                // This is the same two-byte request that GetData_AD falls back to for ADH15.
                data.Add(0x05);
                data.Add(0x11);
                stream.Write(data.ToArray(), 0, data.Count);
                stream.Flush();

                DateTime dtTime = DateTime.Now; //начинаем следить за временем...
                // The loop spins without sleeping. It ends once the buffered count matches the
                // last count it saw and the Milliseconds part of the time since the request is at
                // least 64. It throws if more than 64 bytes pile up.
                for (int iLast = 0; ; )
                {
                    if (iLast == GetLenBuf())
                    {
                        if (DateTime.Now.Subtract(dtTime).Milliseconds >= 64)
                            break;
                    }
                    else
                    {
                        iLast = GetLenBuf();
                        if (iLast > 64)
                            throw new DriverCASException("Error DB2 New, Bad Protocol: More Bytes to Answer.");
                    }
                }
                // No reply at all is reported separately from a malformed one.
                if(GetLenBuf() == 0)
                    throw new DriverCASException("UpdateDB2_NEW, Scale No Answer.");
                // Exactly 16 bytes with header bytes 6, 1, 2 are required, otherwise the values of
                // bytes 0 and 1 go into the error.
                readLen = stream.Read(buff, 0, buff.Length);
                if (readLen != buff.Length || buff[0] != 6 || buff[1] != 1 || buff[2] != 2)
                    throw new DriverCASException("Error update DB2 protocol. No found b[0] = 6.\n LEN:" + readLen + "\nb[0]=" + buff[0].ToString() + ";b[1]=" + buff[1].ToString());

                string stWeight = "";
                // Unlike DB2, the value is not divided by 100, so "12.50" reads as 12.5.
                for (int i = 4; i < 11; i++)
                {
                    char ch = (char)buff[i];
                    if (ch >= '0' && ch <= '9' || ch == '-')
                        stWeight += ch;
                    if (ch == ',' || ch == '.')
                        stWeight += ".";
                }

                res = double.Parse(stWeight, CultureInfo.InvariantCulture);
                if (res == dbLastWeight)
                    stable = true; //write 4.10.2019
                else
                    stable = false; //write 4.10.2019
                dbLastWeight = res; //write

                curWeight = res;

                // The units come from bytes 11 and 12, trimmed and uppercased.
                unitsOfMeasure = new string((char)buff[11], 1);
                unitsOfMeasure += ((char)buff[12]).ToString();
                unitsOfMeasure = unitsOfMeasure.ToUpper().Trim();

                return res;
            }
            catch (Exception e)
            {
                if (e is DriverCASException)
                    throw e;
                throw new DriverCASException(e.ToString());
            }
        }
        /// <summary>
        /// Make request ADH15.
        /// </summary>
        private double UpdateADH15()
        {
            // Polls through GetData_AD up to four times, 32 ms apart. It parses the first reply
            // that is 14 to 16 bytes long and passes the header check.
            try
            {
                string stWeight = ""; //13.11.2019: String -> string
                string stError;
                int i;
                int iRetry = 0;
                int iRBytes = 0;
                int iLastDigit;
                byte[] abBuff = new byte[32];
                char ch; //13.11.2019: Char -> char
                double dWeight = 0;
                List<byte> data = new List<byte>();

                if (IsDataStreaming())
                    throw new DriverCASException("..?");

                data.Add(0x05);
                data.Add(0x11);
                while (true)
                {  //10.11.2019: REL2...
                    stError = "";
                    if (!GetData_AD(stream, out abBuff, out iRBytes))
                    {
                        stError = "Error Update ADH15, No Answer Data on 0x11.";
                    }
                    else if (iRBytes == 14 || iRBytes == 15 || iRBytes == 16)
                    { //пример: STX AD =[space] [space][space] 0090 kg CR LF ETX BCC
                        // The reply passes if byte 0 is 0x01 or byte 1 is 0x02. Either one is
                        // enough.
                        if (abBuff[0] == 0x01 || abBuff[1] == 0x02) //ошибка фильтра для данного типа комманды
                        {
                            stWeight = "";
                            // The value is taken from bytes 3 to 10 in the same way as in the
                            // other readers.
                            for (i = 3; i < 11; i++)
                            {
                                ch = (char)abBuff[i];
                                if (ch >= '0' && ch <= '9' || ch == '-')
                                    stWeight += ch;
                                if (ch == ',' || ch == '.')
                                    stWeight += ".";
                            }
                            dWeight = double.Parse(stWeight, CultureInfo.InvariantCulture);
                            stable = (abBuff[2] == 0x53); //'S' нестабильно = 'S'

                            // Stability ends up decided by comparing this reading with the
                            // previous one.
                            if (dWeight == dbLastWeight)
                                stable = true;
                            else
                                stable = false;
                            dbLastWeight = dWeight;
                            curWeight = dWeight;
                            // "??" stays when no unit is found, which makes CurrentWeightKg return
                            // -1.
                            unitsOfMeasure = "??";
                            //Получение единицы измерения 13.11.2019: Обнаружение БЕЗ РЕГУЛЯРНЫХ ВЫРАЖЕНИЙ!!!
                            iLastDigit = -1;
                            // abBuff is SerialRead's 512-byte buffer with zeros after the reply.
                            // Parse has already succeeded, so a digit exists and the scan stops
                            // before i reaches 0. iLastDigit ends one past the last digit.
                            for (i = abBuff.Length - 1; i >= 0; i--)
                                if (abBuff[i - 1] >= 0x30 && abBuff[i - 1] <= 0x39) //"0211225006.12kg"
                                {
                                    iLastDigit = i;
                                    break;
                                }
                            if (iLastDigit > -1)
                            {
                                // In "0090 kg", 'k' followed by 'g' gives "Kg". A bare 'g' or 'G'
                                // gives "g".
                                for (i = iLastDigit; i < iRBytes; i++)
                                {
                                    if (abBuff[i] == 0x6B || abBuff[i] == 0x4B)
                                        if (abBuff[i + 1] == 0x67 || abBuff[i + 1] == 0x47)
                                        {
                                            unitsOfMeasure = "Kg";
                                            break;
                                        }
                                    if (abBuff[i] == 0x67 || abBuff[i] == 0x47)
                                    {
                                        stWeight = Encoding.GetEncoding(1251).GetString(abBuff, 0, iRBytes);
                                        unitsOfMeasure = "g";
                                        break;
                                    }
                                }
                            }
                            return dWeight;
                        }
                        stError = "Error Update ADH15, Bad Answer Protocol [0][1].";
                    }
                    else
                        stError = "Error Update ADH15, Bad Answer Protocol Len=" + iRBytes.ToString() + ".";
                    // Up to four attempts are made (iRetry 0 to 3). After the last one, the most
                    // recent error text is thrown.
                    if (iRetry >= 3)
                        break;
                    iRetry++;
                    System.Threading.Thread.Sleep(32);
                }
                throw new DriverCASException(stError);
            }
            catch (Exception e)
            {
                if (e is DriverCASException)
                    throw e;
                throw new DriverCASException(e.ToString());
            }
        }

        /// <summary>
        /// Чтение ответов вида 0x01, 0x02, 0x22 - это 012.178kg и тп...
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="abBuff"></param>
        /// <param name="iReadBytes"></param>
        /// <returns></returns>
        private bool GetData_AD(Stream stream, out byte[] abBuff, out int iReadBytes)
        {
            // Runs the ENQ/ACK handshake. It sends 0x05 (ENQ), sends 0x11 once a single 0x06 (ACK)
            // comes back, and then collects the reply. It returns SerialRead's buffer and count,
            // and true when any reply byte arrived.
            DateTime dtStart = DateTime.Now;
            byte[] abTemp = new byte[128];
            byte[] abRead = new byte[8];
            int iRBytes = 0;
            bool blRes = false;

            // This first read only empties whatever is pending, and its data is dropped.
            if (SerialRead(out abTemp, out iRBytes))
                iRBytes = 0;
            //STX -A- D- '=' SPACE -BYTE[0-9] SPACE CR LF
            //   1   1  1   1       3          1=20 | +2(STX ETX)=22

            stream.WriteByte(0x05);
            stream.Flush();
            if (SerialRead(out abTemp, out iRBytes))
            {
                // Only a reply of exactly one 0x06 byte leads to sending 0x11. Any other reply is
                // written to the debug log, and nothing more is sent.
                if (iRBytes == 1 && abTemp[0] == 0x06)
                {
                    stream.WriteByte(0x11);
                    stream.Flush();
                }
                else
                {
                    DEBUG_SaveData("if (iRBytes == 1 && abrBuff[0] == 0x06)\r\nПрочитал = "+iRBytes.ToString()+"\r\n"+
                        System.Text.Encoding.GetEncoding(1251).GetString(abTemp, 0, iRBytes)
                        );
                }
            }
            else
            {
                // With no answer to the ENQ, both bytes are sent together, which matches the
                // DB2_NEW request.
                abRead[0] = 0x05;
                abRead[1] = 0x11;
                stream.Write(abRead, 0, 2);
                stream.Flush();
            }

            // The reply counts only if SerialRead got at least one byte. A silent scale is written
            // to the debug log.
            if (SerialRead(out abTemp, out iRBytes))
            {
                if (iRBytes > 0)
                    blRes = true;
            }
            else
            {
                DEBUG_SaveData("Не дождался поступления данных...");
            }
            abBuff = abTemp;
            iReadBytes = iRBytes;
            return blRes;
        }
        /// <summary>
        /// Read port data until a pause in the stream.
        /// </summary>
        private bool SerialRead(out byte[] abPassBuff, out int iPassReadBytes)
        {
            // Reads byte by byte into a 512-byte buffer. It stops 80 ms after the last byte once
            // data has started, or at 200 ms when nothing arrives. Both limits use the
            // Milliseconds part of the elapsed time.
            bool blReadData;
            DateTime dtSerialStart = DateTime.Now;
            int iRBytes = 0;
            byte[] abBuff = new byte[512];
            blReadData = false;
            while (true)
            {
                System.Threading.Thread.Sleep(0x0);
                // Each byte that is read restarts the pause timer.
                if (GetLenBuf() > 0)
                {
                    abBuff[iRBytes] = (byte)stream.ReadByte();
                    if (iRBytes == abBuff.Length - 1)
                        break;
                    iRBytes++;
                    dtSerialStart = DateTime.Now; //обнуление таймера после того, как была прочитана информация..
                }
                else
                {
                    // Once data has started, the read ends after an 80 ms gap. A reply followed by
                    // silence therefore returns about 80 ms after its last byte.
                    if (iRBytes > 0) //если время таймаута превысило и данных на чтение нет
                    {
                        if (DateTime.Now.Subtract(dtSerialStart).Milliseconds < 80)
                            continue;
                        break; //1й тест
                    }
                    // With nothing received, the read gives up after 200 ms and returns false.
                    if (DateTime.Now.Subtract(dtSerialStart).Milliseconds >= 200)
                    {
                        break; // 2й тест
                    }
                }
            }
            if (iRBytes > 0)
                blReadData = true;

            iPassReadBytes = iRBytes;
            abPassBuff = abBuff;
            return blReadData;
        }

        /// <summary>
        /// Отладка программы на случай, если эта библиотека используется внешним приложением
        /// </summary>
        /// <param name="stBuff"></param>
        protected void DEBUG_SaveData(string stBuff)
        {
            // Appends to a file in the current directory, opening and closing it on every call. No
            // line break is added.
            StreamWriter stLog = new StreamWriter(".\\#CyvoFen~DebugLog.txt", true);
            stLog.Write(stBuff);
            stLog.Close();
        }
        /// <summary>
        /// Проверка на подлинность ЗАЩИТНОГО HASP_LOCAL-ключа.
        /// </summary>
        public void CheckKey_HASP()
        {
            // The bytes of strKey in the system default encoding are passed to Login as the vendor
            // code for the default feature.
            string strKey = "HASP_VENDOR_CODE_PLACEHOLDER";
            byte[] vendorCodeCorrupted = Encoding.Default.GetBytes(strKey);
            Hasp hasp = new Hasp(new HaspFeature(FeatureType.Default));
            Aladdin.HASP.HaspStatus status = hasp.Login(vendorCodeCorrupted);
            // The result goes into the static fields, so the most recent check by any instance
            // decides whether Update adds 1.
            if (status == Aladdin.HASP.HaspStatus.StatusOk)
            {
                m_Hasp = HaspStatus.Ok;
                m_blNoHasp = false;
            }
            else
            {
                m_Hasp = HaspStatus.Failure;
                m_blNoHasp = true;
            }
        }

    }
}
