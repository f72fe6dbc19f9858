/*
 * Exercises the 64-bit TLUP wrapper and the 32-bit TLUPservice wrapper on instruments named in the
 * TLUP_DEVICES environment variable. The tests cover enumeration, opening by resource name,
 * identification, and how driver error codes reach the caller. In that variable, entries are
 * separated by semicolons and list product, serial and resource, with an extra field on some
 * entries. UseDevices writes the variable, and the other test classes call it with their own
 * lists. The variable is process-wide, so the assembly attribute turns off parallel test runs,
 * which keeps one class from changing the list under another. With ThrowErrorsAsException on, a
 * failing call throws ExternalException carrying the driver's message and code; with it off, the
 * same call returns the code.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;
using T32 = Thorlabs.TLUP_32.Interop;
using T64 = Thorlabs.TLUP_64.Interop;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelleVex.Tests
{
    /// <summary>
    /// The wrappers over the driver stand-in, which simulates the instruments listed in TLUP_DEVICES.
    /// </summary>
    public class TlupTests
    {
        /// <summary>
        /// Each resource ends in the serial it is paired with in the default list.
        /// </summary>
        public const string TempResource = "USB0::0x1313::0x80F8::M00111::INSTR", TecResource = "USB0::0x1313::0x80F9::M00222::INSTR";

        /// <summary>
        /// A null argument restores the default list of one upTEMP and one upTEC.
        /// </summary>
        internal static void UseDevices(string devices = null)
            => Environment.SetEnvironmentVariable("TLUP_DEVICES", devices ?? $"upTEMP,M00111,{TempResource},1234567;upTEC,M00222,{TecResource}");

        public TlupTests() => UseDevices();

        [Fact]
        public void EnumeratesAndOpensAnInstrumentByResourceName()
        {
            // Built from IntPtr.Zero and used only to search for resources.
            using (var finder = new T64.TLUP(IntPtr.Zero))
            {
                finder.FindResource(out uint count);
                Assert.Equal(2u, count);
                StringBuilder name = new StringBuilder(T64.TLUP.BufferSize), model = new StringBuilder(256), serial = new StringBuilder(256), maker = new StringBuilder(256);
                // Index 1 returns the second entry of the default list, the upTEC, so indices
                // start at zero.
                finder.GetResourceName(1, name);
                finder.GetResourceInformation(1, model, serial, maker, out bool available);
                Assert.Equal((TecResource, "upTEC", "M00222", true), (name.ToString(), model.ToString(), serial.ToString(), available));
            }
            using (var tec = new T64.TLUP(TecResource, true, false))
            {
                StringBuilder maker = new StringBuilder(256), model = new StringBuilder(256), serial = new StringBuilder(256), firmware = new StringBuilder(256);
                tec.IdentificationQuery(maker, model, serial, firmware);
                Assert.Equal("M00222", serial.ToString());
            }
        }

        [Fact]
        public void ADriverErrorThrowsWithItsMessageOrIsReturned()
        {
            // Opening a resource that is not in the list throws from the constructor with the
            // driver's message.
            var ex = Assert.Throws<ExternalException>(() => new T64.TLUP("USB0::NOT::THERE::INSTR", true, false));
            Assert.Equal("Resource not found", ex.Message);

            using (var tec = new T64.TLUP(TecResource, true, false))
            {
                // Reads the upper limit first, so the refused value sits just above whatever
                // maximum the instrument reports.
                tec.GetTecTempSetpoint(T64.TLUP_ATTR.Maxima, out double max);
                ex = Assert.Throws<ExternalException>(() => tec.SetTecTempSetpoint(max + 1));
                Assert.Equal((int)T64.TLUP_RETURN_CODES.InstrErrorParameter1OutOfRange, ex.ErrorCode);
                Assert.Equal("Parameter 1 out of range", ex.Message);

                // Turning throwing off makes the same call return the code; the finally block
                // turns it back on even when the assertion fails.
                tec.ThrowErrorsAsException = false;
                try
                {
                    Assert.Equal((int)T64.TLUP_RETURN_CODES.InstrErrorParameter1OutOfRange, tec.SetTecTempSetpoint(max + 1));
                }
                finally
                {
                    tec.ThrowErrorsAsException = true;
                }
            }
        }

        [Fact]
        public void The32BitWrapperOpensSetsAndFails()
        {
            using (var tec = new T32.TLUPservice(TecResource, true, false))
            {
                tec.SetTecCurrLimit(1.5);
                tec.GetTecCurrLimit(T32.TLUP_ATTR.SetPoint, out double limit);
                tec.GetTecCurrLimit(T32.TLUP_ATTR.Maxima, out double max);
                Assert.Equal(1.5, limit);

                // Twice the maximum is out of range for any positive maximum.
                var ex = Assert.Throws<ExternalException>(() => tec.SetTecCurrLimit(max * 2));
                Assert.Equal("Parameter 1 out of range", ex.Message);
                tec.ThrowErrorsAsException = false;
                try
                {
                    // The 32-bit wrapper returns the same number as the 64-bit enumeration value,
                    // so the test compares against T64.
                    Assert.Equal((int)T64.TLUP_RETURN_CODES.InstrErrorParameter1OutOfRange, tec.SetTecCurrLimit(max * 2));
                }
                finally
                {
                    tec.ThrowErrorsAsException = true;
                }
            }
            // The 32-bit constructor also throws for an unknown resource.
            Assert.Throws<ExternalException>(() => new T32.TLUPservice("USB0::NOT::THERE::INSTR", true, false));
        }
    }
}
