/*
 * Checks how the serial port list is built: Util.MulGetCOM has to finish even when every system
 * query fails. Its private parser has to split a device caption into a display name and a COM port
 * name.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using NORBEFEN;
using Xunit;

namespace NORBEFEN.Tests
{
    /// <summary>
    /// The serial port list that SerialPortControl.searchAvailableSerialPort fills from
    /// Util.MulGetCOM.
    /// </summary>
    public class SerialPortListTests
    {
        [Fact]
        public void MulGetCOMReturnsWhenTheQueryKeepsFailing()
        {
            // Mono's System.Management throws for every query.
            Task<List<SerialPortModel>> list = Task.Run(() => Util.MulGetCOM());
            // Wait returns false if MulGetCOM is still running after 10 seconds, so a retry loop
            // that never ends fails this test instead of hanging it.
            Assert.True(list.Wait(10000));
        }

        [Fact]
        public void ThePortNameIsTakenFromTheLastParentheses()
        {
            // The parser is private and static, so it is reached by reflection; renaming it breaks
            // this lookup.
            MethodInfo parse = typeof(Util).GetMethod("proceStrForSerialPort", BindingFlags.NonPublic | BindingFlags.Static);
            SerialPortModel model = (SerialPortModel)parse.Invoke(null, new object[] { "USB-SERIAL (CH340) (COM3)" });
            Assert.Equal("COM3", model.comName);
            // The name keeps everything before the last "(COM3)", including the inner "(CH340)"
            // and the trailing space.
            Assert.Equal("USB-SERIAL (CH340) ", model.name);
        }
    }
}
