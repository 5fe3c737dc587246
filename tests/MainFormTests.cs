/*
 * Runs the real MainForm end to end: each test builds a Controller, a pseudo-terminal that COM1
 * names, then shows a fresh form and reaches its private fields and methods by reflection.
 * Protocol tests answer the program's 0x82 polls with 48-byte frames and then read the effect from
 * Draw, GlobalPanels or the port. COM1 is a process-wide environment variable, so the assembly
 * attribute runs the tests one at a time.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using CFSerialClass;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VisualRenvorio.Tests
{
    public class MainFormTests : IDisposable
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        static readonly int White = Color.White.ToArgb(), Gray = Color.FromArgb(96, 96, 96).ToArgb(), Red = Color.Red.ToArgb();

        /// <summary>
        /// Field initializers run before the constructor body, so COM1 already names this terminal
        /// when MainForm is built below.
        /// </summary>
        readonly Controller Controller = new Controller();
        readonly MainForm Form;
        readonly TDraw Draw;

        public MainFormTests()
        {
            Form = new MainForm();
            Form.Show();
            Draw = Field<TDraw>("Draw");
        }

        public void Dispose()
        {
            // Disposing timer1 stops its ticks before the form itself is disposed.
            Field<Timer>("timer1").Dispose();
            Form.Dispose();
        }

        T Field<T>(string Name)
        {
            // These flags match only non-public instance fields, so a wrong or public name gives
            // null and the call throws.
            return (T)typeof(MainForm).GetField(Name, Private).GetValue(Form);
        }

        static object Call(object Target, string Name, params object[] Args)
        {
            // The lookup is by name alone on the runtime type, so an overloaded name throws
            // instead of being chosen by Args.
            return Target.GetType().GetMethod(Name, Private).Invoke(Target, Args);
        }

        // Answers the program's polls with the frames, one each, and waits for the poll after the last.
        void Apply(params byte[][] Frames)
        {
            // Controller.Next pumps the form's messages while it waits, which lets the program
            // send its poll and handle each answered frame before the next poll arrives.
            Assert.Equal(0x82, Controller.Next());
            foreach (byte[] frame in Frames)
            {
                Controller.Answer(frame);
                Assert.Equal(0x82, Controller.Next());
            }
        }

        [Fact]
        public void StartOpensTheWindowFromTheDataFiles()
        {
            Assert.Equal("CanRiScreen", Form.Text);
            Assert.Equal(2, Draw.PagesCount);
            Assert.Equal(0, Draw.PageIndex);
            Assert.Equal(2, Field<TPanel[]>("GlobalPanels").Length);
        }

        [Fact]
        public void LibraryDrawsAnItemInItsStateAndNothingForAnUnknownName()
        {
            TLibrary library = Field<TLibrary>("Library");
            Bitmap bmp = new Bitmap(40, 40);
            Graphics gx = Graphics.FromImage(bmp);
            TLibrary.TRect R = new TLibrary.TRect(0, 0, 30, 30);

            library.Draw(gx, "Unknown", 1, R);
            // A new Bitmap starts fully transparent, so ARGB 0 here means the unknown name drew
            // nothing.
            Assert.Equal(0, bmp.GetPixel(8, 15).ToArgb());
            library.Draw(gx, "Lamp", 1, R);
            Assert.Equal(Red, bmp.GetPixel(8, 15).ToArgb());
            Assert.Equal(White, bmp.GetPixel(15, 8).ToArgb());
            library.Draw(gx, "Lamp", 0, R);
            Assert.Equal(Gray, bmp.GetPixel(8, 15).ToArgb());
        }

        [Fact]
        public void CoordinatesEvaluateLeftToRightWithoutPrecedence()
        {
            TLibrary library = Field<TLibrary>("Library");
            TLibrary.TRect R = new TLibrary.TRect(10, 20, 30, 40);

            // The asserted results fit L 10, R 30 and B 40 taken strictly left to right: (10+30)/2
            // gives 20 where precedence would give 25, and (40-14)*2 gives 52 where it would give
            // 12.
            Assert.Equal(20, Call(library, "EvaluateCoord", "L+R/#2", R));
            Assert.Equal(-3, Call(library, "EvaluateCoord", "-#3", R));
            Assert.Equal(52, Call(library, "EvaluateCoord", "B-#14*#2", R));
        }

        [Fact]
        public void PageDrawsSignalsTextsVectorsAndVuMeters()
        {
            Bitmap bmp = new Bitmap(Form.Width, Form.Height);
            Draw.Display(Graphics.FromImage(bmp), 0);

            Assert.Equal(Gray, bmp.GetPixel(48, 25).ToArgb());
            Assert.Equal(White, bmp.GetPixel(100, 50).ToArgb());
            Assert.Equal(White, bmp.GetPixel(117, 155).ToArgb());
            Assert.Equal("Lamp on", Call(Draw, "Macro", "%name on", 1));
        }

        [Fact]
        public void PollingHandsAGoodFrameOnAndSendsTheSyncByteAgainAfterTheTimeOut()
        {
            Apply(Controller.Frame(43, 1));
            Assert.Equal(1, Draw.PageIndex);

            // Ten zero bytes are no frame, so the next poll comes only once the program's wait
            // runs out, more than 600 ms later.
            Controller.Answer(new byte[10]);
            Stopwatch watch = Stopwatch.StartNew();
            Assert.Equal(0x82, Controller.Next());
            Assert.True(watch.ElapsedMilliseconds > 600);
        }

        [Fact]
        public void AFrameWithAWrongHeaderOrChecksumChangesNothing()
        {
            byte[] header = Controller.Frame(2, 1, 43, 1), checksum = Controller.Frame(2, 1, 43, 1);
            // The header frame also gets its checksum raised by one to match the raised header
            // byte, so only its header is wrong, while the checksum frame has a good header and
            // only a wrong sum.
            header[1] = 0x56;
            header[47]++;
            checksum[47]++;

            Apply(header, checksum);
            Assert.Equal(0, Draw.PageIndex);
            Assert.False(Draw.ActiveExists(0));
        }

        [Fact]
        public void AFrameSetsStatesAnalogValuesThePageAndItsIndicators()
        {
            Apply(Controller.Frame(2, 1, 36, 1, 37, 116, 43, 1));
            TPanel[] panels = Field<TPanel[]>("GlobalPanels");

            Assert.Equal(1, Draw.PageIndex);
            Assert.True(Draw.ActiveExists(0));
            Assert.False(Draw.ActiveExists(1));
            // The third argument makes the comparison to one decimal place.
            Assert.Equal(12.0, (double)Call(Draw, "GetAnalog", 0), 1);
            Assert.Equal(Color.Red, panels[0].Color);
            Assert.Equal(Color.Green, panels[1].Color);
            Assert.Equal(TPanel.TBevel.bvRaised, panels[0].BevelOuter);
            Assert.Equal(TPanel.TBevel.bvLowered, panels[1].BevelOuter);
        }

        [Fact]
        public void AnOutOfRangePageFallsBackToPageOne()
        {
            // The first frame moves to page 1, so the drop back to index 0 after the out-of-range
            // 7 is visible.
            Apply(Controller.Frame(43, 1), Controller.Frame(43, 7));
            Assert.Equal(0, Draw.PageIndex);
        }

        [Fact]
        public void ClosingTheWindowClosesThePort()
        {
            SerialIO.SerialPort port = Field<SerialIO.SerialPort>("SerialPort");
            Form.Close();
            Assert.False(port.PortOpen);
        }
    }
}
