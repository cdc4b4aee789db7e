/*
 * Feeds Vital_Sign frames of rising reliability with file saving on. It checks the breathing label
 * and curve colour for each frame, then the chart contents and the rows written under the typed
 * UUID.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Xunit;

namespace PrineVan.Tests
{
    public class LiveTests
    {
        [Fact]
        public void ReliabilityColoursTheCurvesAndSavedRowsGoUnderTheUuid()
        {
            var uuid = "TEST-UUID-" + System.Guid.NewGuid().ToString("N").Substring(0, 10);
            using (var sensor = new TcpSensor())
            {
                var form = sensor.Form;
                form.Type("textBoxlbUUID2", uuid);
                form.Get<CheckBox>("checkBoxSaveFiles").Checked = true;
                var breathing = form.Get<Label>("labelBreathingBPM");
                var curve = form.Get<Chart>("chart1").Series[0];
                // Reliability 10 hides the rate and colours the curve red, 11 and 30 show it in
                // orange, and 31 turns green.
                var expected = new[] { (10, "--", Color.Red), (11, "16", Color.Orange), (30, "16", Color.Orange), (31, "16", Color.Green) };
                foreach (var (reliability, text, colour) in expected)
                {
                    // Emptying the label first lets the wait see this frame's update rather than
                    // the previous one's.
                    form.Invoke(new System.Action(() => breathing.Text = ""));
                    sensor.Send(Sensor.VitalSign(16, 70, reliability));
                    Assert.True(Sensor.WaitFor(() => breathing.Text != ""));
                    Assert.Equal(text, breathing.Text);
                    Assert.Equal(colour, curve.BorderColor);
                }
                // Four frames still leave 512 points, the full width of the X axis; the last Y
                // values are the breathing and heart energies, 0.5 and 0.25.
                Assert.Equal(512, curve.Points.Count);
                Assert.Equal(0.5f, curve.Points.Last().Y);
                Assert.Equal(0.25f, form.Get<Chart>("chart2").Series[0].Points.Last().Y);
            }
            // One row is written per frame, and the last row begins with that frame's values in
            // order.
            var rows = File.ReadAllLines(Directory.GetFiles(uuid).Single());
            Assert.Equal(4, rows.Length);
            Assert.StartsWith("16,0.5,70,0.25,1.2,0.1,31,0,0,", rows[3]);
            Directory.Delete(uuid, true);
        }
    }
}
