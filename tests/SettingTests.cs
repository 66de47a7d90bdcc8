using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using Yukarinette.Distribution.Plugin;

namespace Yukarinette.Tests
{
    public class SettingTests
    {
        /// <summary>Runs the action on the settings window once Setting() has shown it.</summary>
        private static void WhenShown(Action<Form> action)
        {
            // A Forms timer ticks on this thread's message loop. Started before Setting(), which
            // returns only after the window closes, it fires while that window's loop runs.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                // The first visible form is taken, so no other visible form may be open.
                var window = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Visible);
                if (window != null)
                {
                    // The timer is stopped first so the action runs only once, even if the window
                    // stays open.
                    timer.Stop();
                    try
                    {
                        action(window);
                    }
                    catch (Exception)
                    {
                        // The checks after Setting() report it; an open window would wait forever.
                        window.Close();
                    }
                }
            };
            timer.Start();
        }

        private static T Find<T>(Form window, string name) where T : Control
        {
            // The search covers nested controls too. A name that is not found gives null.
            return window.Controls.Find(name, true).OfType<T>().FirstOrDefault();
        }

        [Fact]
        public void SettingEditsDataOnOkOnly()
        {
            using (var run = new PluginRun(typeof(GyMikotoPlugin)))
            {
                run.Data.CSVFile = "rules.csv";
                run.Data.Pitch = 1.2f;
                string title = null, csvFile = null;
                decimal? pitch = null;
                WhenShown(window =>
                {
                    title = window.Text;
                    // With ?., a missing control is recorded as null and reported by the checks
                    // after Setting().
                    csvFile = Find<TextBox>(window, "CSVFile")?.Text;
                    pitch = Find<NumericUpDown>(window, "Pitch")?.Value;
                    // Without ?., a missing control throws, and the catch then closes the window.
                    Find<NumericUpDown>(window, "Speed").Value = 1.75m;
                    Find<CheckBox>(window, "FixEnglish").Checked = true;
                    Find<TextBox>(window, "FixLastword").Text = "にゃ";
                    Find<Button>(window, "OK").PerformClick();
                });
                run.Plugin.Setting();

                // The window title is the plug-in's Name.
                Assert.Equal("GynoidTalk/鳴花ミコト", title);
                Assert.Equal("rules.csv", csvFile);
                // Decimal equality ignores scale, so 1.20m equals the 1.2 that the box shows.
                Assert.Equal(1.20m, pitch);
                Assert.Equal(1.75f, run.Data.Speed);
                Assert.True(run.Data.FixEnglish);
                Assert.Equal("にゃ", run.Data.FixLastword);

                WhenShown(window =>
                {
                    Find<NumericUpDown>(window, "Speed").Value = 0.5m;
                    Find<TextBox>(window, "CSVFile").Text = "other.csv";
                    // Cancel must leave Data as it was, text fields included.
                    Find<Button>(window, "Cancel").PerformClick();
                });
                run.Plugin.Setting();

                Assert.Equal(1.75f, run.Data.Speed);
                Assert.Equal("rules.csv", run.Data.CSVFile);
            }
        }
    }
}
