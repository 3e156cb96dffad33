/*
 * Tests drive GetWeight against a Python scale script that is launched per test through Scale and
 * killed when the test's using block ends. Each test links over TCP loopback or a named COM port,
 * reads, then checks the weight, type, units, stability and gross flag. The script reports its
 * configured weight plus one, so 12.5 is read as 13.5. Test parallelization is off, so only one
 * script runs at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using CyvoFen;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyvoFen.Tests
{
    /// <summary>
    /// The stand-in scale, stubs/scale.py, started for one test.
    /// </summary>
    sealed class Scale : IDisposable
    {
        /// <summary>
        /// The script process, owned by this object until Dispose kills it.
        /// </summary>
        readonly Process process;

        public Scale(string arguments)
        {
            // The path climbs four directories from the test output folder to reach the script in
            // the repository.
            string script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/scale.py"));
            process = Process.Start(new ProcessStartInfo("python3", script + " " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Blocks until the script's first output line, so no test connects before the script
            // is ready; any other line fails the test.
            Assert.Equal("listening", process.StandardOutput.ReadLine());
        }

        /// <summary>
        /// Binding port 0 lets the OS choose an unused loopback port, which is read back and then
        /// released for the script to bind.
        /// </summary>
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Waiting for exit ensures the next test starts after this script has gone.
            process.Kill();
            process.WaitForExit();
        }
    }

    public class GetWeightTests
    {
        [Fact]
        public void UpdateBeforeConnectThrows()
        {
            Assert.Throws<GetWeight.DriverCASException>(() => new GetWeight().Update());
        }

        [Theory]
        [InlineData(ScaleType.CI_UNIVERSAL)]
        [InlineData(ScaleType.MWP)]
        [InlineData(ScaleType.DB2_NEW)]
        [InlineData(ScaleType.DB2)]
        public void AutoFindsEachTcpProtocolAndReadsWeightPlusOne(ScaleType protocol)
        {
            int port = Scale.FreePort();
            // The enum value's name becomes the script's protocol argument, for example "MWP 12.5
            // --tcp 5000".
            using (new Scale(protocol + " 12.5 --tcp " + port))
            {
                GetWeight scale = new GetWeight();
                // With Auto the driver works out the protocol itself, and the next line checks
                // that it chose the one the script speaks.
                scale.ConnectTCP("127.0.0.1", port, (int)ScaleType.Auto);
                Assert.Equal(protocol, scale.ScaleType);
                Assert.Equal(13.5, scale.Update());
                Assert.Equal("KG", scale.CurrentUnitsOfMeasure());
            }
        }

        /// <summary>
        /// Expected kilograms for a reading of 251: 251 g gives 0.251 and 251 t gives 251000.0; for
        /// lb the test expects -1.0.
        /// </summary>
        [Theory]
        [InlineData("g", 0.251)]
        [InlineData("t", 251000.0)]
        [InlineData("lb", -1.0)]
        public void ReportsNetStabilityAndWeightInKilograms(string unit, double kilograms)
        {
            int port = Scale.FreePort();
            using (new Scale("CI_UNIVERSAL 250 --net --unit " + unit + " --tcp " + port))
            {
                GetWeight scale = new GetWeight();
                scale.ConnectTCP("127.0.0.1", port, (int)ScaleType.CI_UNIVERSAL);
                // 250 plus one gives 251; the first reading is expected to be unstable and the
                // second to be stable.
                Assert.Equal(251, scale.Update());
                Assert.False(scale.CurrentStable());
                scale.Update();
                Assert.True(scale.CurrentStable());
                Assert.Equal(251, scale.CurrentWeight());
                Assert.Equal(kilograms, scale.CurrentWeightKg(), 6);
                Assert.Equal(unit.ToUpper(), scale.CurrentUnitsOfMeasure());
                // With --net the script reports net weight, so CurrentGross is false.
                Assert.False(scale.CurrentGross());
            }
        }

        [Theory]
        [InlineData("tcp")]
        [InlineData("endpoint")]
        [InlineData("serial")]
        public void DisconnectThenReopenReadsAgain(string link)
        {
            int port = Scale.FreePort();
            // The serial run uses COM79, which matches ConnectRS(79, ...) below; the TCP and
            // endpoint runs share the free port.
            using (new Scale("DB2_NEW 12.5 " + (link == "serial" ? "--serial COM79" : "--tcp " + port)))
            {
                GetWeight scale = new GetWeight();
                if (link == "tcp")
                    scale.ConnectTCP("127.0.0.1", port, (int)ScaleType.DB2_NEW);
                else if (link == "endpoint")
                    scale.ConnectTCP(new IPEndPoint(IPAddress.Loopback, port), ScaleType.DB2_NEW, 1000);
                else
                    scale.ConnectRS(79, 9600, (int)ScaleType.DB2_NEW);
                Assert.True(scale.IsConnected);
                scale.Disconnect();
                Assert.False(scale.IsConnected);
                // Reopen must restore the same kind of link that was disconnected, which is why
                // the next assertion checks serial or TCP by case.
                scale.Reopen();
                Assert.True(link == "serial" ? scale.IsRsConnected : scale.IsTcpConnected);
                Assert.Equal(13.5, scale.Update());
            }
        }

        [Fact]
        public void ConnectWithNoScaleListeningThrows()
        {
            // Nothing has bound the fresh port, so the connection attempt fails with the driver's
            // exception.
            Assert.Throws<GetWeight.DriverCASException>(() => new GetWeight().ConnectTCP("127.0.0.1", Scale.FreePort(), (int)ScaleType.Auto));
        }

        [Fact]
        public void UpdateInATypeTheScaleDoesNotSpeakThrows()
        {
            int port = Scale.FreePort();
            using (new Scale("CI_UNIVERSAL 12.5 --tcp " + port))
            {
                GetWeight scale = new GetWeight();
                // The script speaks CI_UNIVERSAL while the driver is told DB2; connecting still
                // succeeds and the failure appears only on Update.
                scale.ConnectTCP(new IPEndPoint(IPAddress.Loopback, port), ScaleType.DB2, 1000);
                Assert.Throws<GetWeight.DriverCASException>(() => scale.Update());
            }
        }

        [Fact]
        public void Adh15OverSerialAndTcpReadsGramWeightPlusOne()
        {
            using (new Scale("ADH15 250 --unit g --serial COM77"))
            {
                GetWeight scale = new GetWeight();
                scale.ConnectRS(77, 9600, (int)ScaleType.ADH15);
                Assert.True(scale.IsRsConnected);
                Assert.Equal(251, scale.Update());
                // ADH15 reports its unit in lower case, unlike the upper-case units checked in the
                // earlier tests.
                Assert.Equal("g", scale.CurrentUnitsOfMeasure());
            }
            // The same ADH15 read is repeated over TCP with a fresh script.
            int port = Scale.FreePort();
            using (new Scale("ADH15 250 --unit g --tcp " + port))
            {
                GetWeight scale = new GetWeight();
                scale.ConnectTCP("127.0.0.1", port, (int)ScaleType.ADH15);
                Assert.Equal(251, scale.Update());
            }
        }

        [Fact]
        public void AutoFindsStreamingProtocolOverSerial()
        {
            using (new Scale("MWP 12.5 --serial COM78"))
            {
                GetWeight scale = new GetWeight();
                // Auto detection also works on a serial link, resolving to MWP here.
                scale.ConnectRS(78, 9600, (int)ScaleType.Auto);
                Assert.Equal(ScaleType.MWP, scale.ScaleType);
                Assert.Equal(13.5, scale.Update());
            }
        }
    }
}
