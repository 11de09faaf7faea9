/*
 * Opens the test window of a Modbus PLC twice and checks that exactly one window titled with the
 * PLC name appears, with one grid row per tag, and that it closes on request. Calls on the window
 * go through Invoke, and WaitFor polls for it to appear and to close.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static PRIRATIX.Device.PLC.Tests.TestPlc;

namespace PRIRATIX.Device.PLC.Tests
{
    /// <summary>
    /// The test window; needs a display (the test command runs under xvfb-run).
    /// </summary>
    public class UiTests
    {
        [Fact]
        public void OpenUI_OpensOneWindowWithARowPerTag()
        {
            PlcBase plc = Create("Ui", DeviceBrand.MODBUSPLC, CommType.MODBUSTCP, "127.0.0.1:1502:L", Tag("Ui", "A", "Int16", "45001"), Tag("Ui", "B", "Int32", "45002", 2));
            plc.OpenUI();
            // The second OpenUI must not add a window, since Single below fails if two forms are
            // titled "Ui".
            plc.OpenUI();

            Assert.True(WaitFor(() => Application.OpenForms.OfType<PlcTestUI>().Any(t => t.Text == "Ui" && t.IsHandleCreated)));
            PlcTestUI ui = Application.OpenForms.OfType<PlcTestUI>().Single(t => t.Text == "Ui");
            Assert.True(ui.IsOpen);
            // Invoke runs the lambda on the form's own thread, as WinForms controls require.
            int rows = (int)ui.Invoke(new System.Func<int>(() => ui.Controls.OfType<DataGridView>().Single().Rows.Count));
            Assert.Equal(2, rows);
            ui.Invoke(new MethodInvoker(ui.Close));
            Assert.True(WaitFor(() => !ui.IsOpen));
        }
    }
}
