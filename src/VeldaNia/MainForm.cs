/*
 * Runs the display window: it loads the object library, the I/O names and the page drawing from
 * XML files beside the executable, then exchanges 48-byte frames with a device on a serial port. A
 * 200 ms timer drives the exchange. Synch writes one header byte and resets the receive position,
 * DataReceived fills myBuffer, and once the buffer is full the next tick checks the header and
 * checksum and hands the frame to TDraw.Process. When the page or any item state changes, Global
 * recolors the page buttons on the right strip.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Data;
using System.IO;
using System.Xml;
using System.Runtime.InteropServices;

using CFSerialClass;

namespace VisualRenvorio
{
    public class MainForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Holds the Colors, Items and Drawing tables, filled by ReadDataSet and then handed to
        /// TLibrary; dsIO holds the io table used by TDraw to name text items.
        /// </summary>
        DataSet dsLibrary;
        DataSet dsIO;
        /// <summary>
        /// Directory of the executable, including the trailing backslash; every data file is opened
        /// relative to it.
        /// </summary>
        string CurrentFolder;
        TLibrary Library;
        TDraw Draw;
        /// <summary>
        /// The two 32-pixel side strips; GlobalPanels has one numbered button per loaded page,
        /// stacked on the right strip.
        /// </summary>
        TPanel LeftPanel, RightPanel;
        TPanel[] GlobalPanels;

        /// <summary>
        /// Receive frame of 48 bytes; Index is the next write position, and a value of 48 means the
        /// frame is complete.
        /// </summary>
        byte[] myBuffer;
        int Index;
        /// <summary>
        /// Start makes the first timer tick send Synch without checking a frame; TimeOut counts the
        /// ticks left before a resync.
        /// </summary>
        bool Start;
        int TimeOut;

        SerialIO.SerialPort SerialPort;
        Timer timer1;
        private ImageList imgActive;
        private ImageList imgInactive;
        private PictureBox pictureBox3;


        /// <summary>
        /// Native entry points from the Windows CE shell and core libraries.
        /// </summary>
        [DllImport("AygShell.dll")]  
        public static extern  bool SHSetAppKeyWndAssoc(byte VKey, IntPtr HWnd);
        [DllImport("coredll.dll", SetLastError = true)]  
        internal static extern IntPtr GetForegroundWindow();

        public MainForm()
        {
            InitializeComponent();

            CurrentFolder = System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase;
            // Keeps the CodeBase text up to and including its last backslash, which drops the
            // executable's file name.
            CurrentFolder = CurrentFolder.Substring(0, CurrentFolder.LastIndexOf("\\") + 1);

            dsLibrary = new DataSet("dsLibrary");
            dsIO = new DataSet("dsIO");
            // CreateTables must come first, because ReadDataSet looks up tables by element name;
            // Draw must be loaded before the panels, because the button count comes from
            // Draw.PagesCount.
            CreateTables(); 
            ReadDataSet(dsLibrary, CurrentFolder + "VeldaNia.objlib");
            ReadDataSet(dsIO, CurrentFolder + "VeldaNia.io");
            Library = new TLibrary(dsLibrary, CurrentFolder);
            Draw = new TDraw(this, Library, dsIO);
            Draw.LoadFromFile(CurrentFolder + "VeldaNia.drw");

            // The strips are 32 pixels wide, matching TDraw.RightMargin, so page drawings sit
            // between them.
            LeftPanel = new TPanel(this, 0, 0, 32, this.Height, "", TPanel.TBevel.bvLowered, TPanel.TBevel.bvRaised, Color.Silver);
            RightPanel = new TPanel(this, this.Width - 32, 0, 32, this.Height, "", TPanel.TBevel.bvLowered, TPanel.TBevel.bvRaised, Color.Silver);
            GlobalPanels = new TPanel[Draw.PagesCount];
            // Buttons are 20x20 at y = 16 + 32*i; for example, page index 2 sits at y 80 with the
            // caption "3".
            for (int i = 0; i < GlobalPanels.Length; i++) GlobalPanels[i] = new TPanel(this, this.Width - 26, 16 + 32 * i, 20, 20, Convert.ToString(i+1), TPanel.TBevel.bvNone, TPanel.TBevel.bvRaised, Color.Green);

            // The port is opened before the timer starts; with Start set, the first tick sends
            // Synch right away.
            OpenComm();
            Index = 0;
            Start = true;    
            myBuffer = new byte[48];
            timer1.Enabled = true;

            SetKeys();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            base.Dispose( disposing );
        }
        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MainForm));
            this.imgActive = new System.Windows.Forms.ImageList();
            this.pictureBox3 = new System.Windows.Forms.PictureBox();
            this.timer1 = new System.Windows.Forms.Timer();
            this.imgInactive = new System.Windows.Forms.ImageList();
            // 
            // imgActive
            // 
            this.imgActive.Images.Add(((System.Drawing.Image)(resources.GetObject("resource"))));
            this.imgActive.Images.Add(((System.Drawing.Image)(resources.GetObject("resource1"))));
            this.imgActive.Images.Add(((System.Drawing.Image)(resources.GetObject("resource2"))));
            this.imgActive.Images.Add(((System.Drawing.Image)(resources.GetObject("resource3"))));
            this.imgActive.ImageSize = new System.Drawing.Size(16, 16);
            // 
            // pictureBox3
            // 
            this.pictureBox3.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox3.Image")));
            this.pictureBox3.Location = new System.Drawing.Point(2, 152);
            this.pictureBox3.Size = new System.Drawing.Size(28, 125);
            // 
            // timer1
            // 
            this.timer1.Interval = 200;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // imgInactive
            // 
            this.imgInactive.Images.Add(((System.Drawing.Image)(resources.GetObject("resource4"))));
            this.imgInactive.Images.Add(((System.Drawing.Image)(resources.GetObject("resource5"))));
            this.imgInactive.Images.Add(((System.Drawing.Image)(resources.GetObject("resource6"))));
            this.imgInactive.Images.Add(((System.Drawing.Image)(resources.GetObject("resource7"))));
            this.imgInactive.ImageSize = new System.Drawing.Size(16, 16);
            // 
            // MainForm
            // 
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(234, 296);
            this.Controls.Add(this.pictureBox3);
            this.Text = "CanRiScreen";
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.MainForm_MouseDown);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.Closed += new System.EventHandler(this.MainForm_Closed);
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.MainForm_Paint_1);

        }
        #endregion
        static void Main() 
        {
            Application.Run(new MainForm());
        }
        private DataColumn AddField(DataTable dt, string FieldName, Type t)
        {
            DataColumn dc = new DataColumn(FieldName, t);
            dc.AutoIncrement = false;
            dt.Columns.Add(dc);
            return dc;
        }

        /// <summary>
        /// Column names must match the element names in the XML files, because ReadDataSet
        /// addresses columns by those names.
        /// </summary>
        private void CreateTables()
        {
            DataTable dt = new DataTable("Colors");
            AddField(dt, "Name", typeof(string));
            AddField(dt, "R", typeof(int));
            AddField(dt, "G", typeof(int));
            AddField(dt, "B", typeof(int));
            AddField(dt, "RGB", typeof(Color));
            dsLibrary.Tables.Add(dt);

            dt = new DataTable("Items");
            AddField(dt, "Name", typeof(string));
            AddField(dt, "Idx", typeof(int));
            dsLibrary.Tables.Add(dt);

            dt = new DataTable("Drawing");
            AddField(dt, "Idx", typeof(int));
            AddField(dt, "State", typeof(int));
            AddField(dt, "Shape", typeof(int));
            AddField(dt, "PenColor", typeof(string));
            AddField(dt, "BrushColor", typeof(string));
            AddField(dt, "X1", typeof(string));
            AddField(dt, "Y1", typeof(string));
            AddField(dt, "X2", typeof(string));
            AddField(dt, "Y2", typeof(string));
            AddField(dt, "Last", typeof(string));
            dsLibrary.Tables.Add(dt);

            dt = new DataTable("io");
            AddField(dt, "Name", typeof(string));
            AddField(dt, "FullName", typeof(string));
            dsIO.Tables.Add(dt);
        }

        /// <summary>
        /// Reads a flat XML layout: the root at depth 1, one element per row at depth 2 named after
        /// its table, and one element per field at depth 3 named after its column.
        /// </summary>
        private void ReadDataSet(DataSet ds, string FileName)
        {
            FileStream fs = new FileStream(FileName, FileMode.Open, FileAccess.ReadWrite);
            XmlTextReader xml = new XmlTextReader(fs);
            xml.XmlResolver = null;
            xml.WhitespaceHandling = WhitespaceHandling.None;

            DataTable dt = null;
            System.Data.DataRow dr = null;
            int level = 0;
            string Field = "";

            while (xml.Read())
            {
                switch (xml.NodeType)
                {
                    case XmlNodeType.Element: level++; 
                        if (level == 2)
                        {
                            dt = ds.Tables[xml.Name];
                            dr = dt.NewRow();
                        }
                        else if (level == 3) Field = xml.Name;
						break;       
                    case XmlNodeType.Text:
                        // Only text at depth 3 is stored; an empty field element produces no text
                        // node, so that column stays unset.
                        if (level == 3) dr[Field] = xml.Value;
						break;
                    case XmlNodeType.EndElement:
                        // The row is added as its depth-2 element closes, which happens before
                        // level is decremented.
                        if (level == 2) dt.Rows.Add(dr);
                        level--;
						break;
					case XmlNodeType.Attribute: break;
				}
            }
            fs.Close();
            xml.Close();
        }

        
        private void Repaint(Graphics Canvas)
        {
            Canvas.Clear(Color.White);
            TLibrary.TRect R;

            R = new TLibrary.TRect();
            for (int Y = 0; Y < 240; Y += 16)
            {
                for (int X = 0; X < 240; X += 16)
                {
                    R.Left = X;
                    R.Top = Y;
                    R.Right = X+12;
                    R.Bottom = Y+12;
                    Library.Draw(Canvas, "Back left door", 1, R);
                }
            }
        }

        private void MainForm_Paint(object sender, PaintEventArgs e)
        {
        }

        /// <summary>
        /// Recolors and repaints every page button: red if the page has any signal or text item
        /// with a nonzero state, green otherwise. The current page's button is drawn lowered.
        /// </summary>
        public void Global()
        {
            for (int i = 0; i < GlobalPanels.Length; i++)
            {
                if (Draw.ActiveExists(i)) GlobalPanels[i].Color = Color.Red;
                else GlobalPanels[i].Color = Color.Green;

                if (Draw.PageIndex == i)
                {
                    GlobalPanels[i].BevelOuter = TPanel.TBevel.bvLowered;
                    GlobalPanels[i].BevelInner = TPanel.TBevel.bvLowered;
                }
                else
                {
                    GlobalPanels[i].BevelOuter = TPanel.TBevel.bvRaised;
                    GlobalPanels[i].BevelInner = TPanel.TBevel.bvRaised;
                }
                GlobalPanels[i].Paint();
            }
        }

      

        private void MainForm_MouseDown(object sender, MouseEventArgs e)
        {

        }
        private void OpenComm()
        {
            // Opens COM1 at 38400 baud with 8 data bits and 1 stop bit, raises RTS and DTR, and
            // routes OnComm events to DataReceived.
            SerialPort = new SerialIO.SerialPort();
            SerialPort.CommPort = 1;
            SerialPort.BitRate = 38400;
            SerialPort.DataBits = 8;
            SerialPort.RTSEnable = true;
            SerialPort.DTREnable = true;
            SerialPort.StopBits = 1;
            SerialPort.EnableOnComm = true;
            SerialPort.PortOpen = true;
            SerialPort.OnComm += new SerialIO.SerialPort.OnCommEventHandler(this.DataReceived);
 
        }
        /// <summary>
        /// Sums bytes 0 to 46 in a byte, so the sum wraps modulo 256. For example, a header of 0xAA
        /// and 0x55 followed by zeros sums to 0xFF, which must equal byte 47.
        /// </summary>
        private bool FrameOK()
        {
            int i;
            byte sum = 0;
                        
            for (i = 0; i < myBuffer.Length - 1; i++) sum +=  myBuffer[i];
            return ((myBuffer[0] == 0xAA) && (myBuffer[1] == 0x55) && (sum == myBuffer[myBuffer.Length-1]));
        }
        
        /// <summary>
        /// Once the frame is full, the next tick validates it, processes it and resyncs. Otherwise
        /// each tick counts TimeOut down.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            if (Start || Index >= myBuffer.Length)
            {
                // A frame that fails the header or checksum test is dropped silently, and a new
                // Synch is sent.
                if (!Start && FrameOK()) 
                {
                    Graphics gx = CreateGraphics();
                    // Process returns true only when the page or an item state changed, so the
                    // buttons are repainted only then.
                    if (Draw.Process(gx, myBuffer)) Global();
                    gx.Dispose();
                }
                Synch();
            }
            else
            {
                // DataReceived resets TimeOut to 5, so roughly 1 s (5 × 200 ms) with no incoming
                // bytes triggers a resync, which also restarts the frame at Index 0.
                if ((TimeOut = TimeOut - 1) == 0) Synch();
            }
        }
        private void Synch()
        {
            // The header byte is the page count with the top bit set; for example, 3 pages gives
            // 0x83.
            byte[] Header = new byte[] {(byte)Draw.PagesCount};
            Header[0] = (byte)(Header[0] | 0x80);

            SerialPort.Output(Header);
            Start = false;
            Index = 0;
            TimeOut = 5;
        }
        private void DataReceived()
        {
            // Copies incoming bytes into myBuffer until it holds 48. Any surplus is discarded
            // until Synch resets Index.
            int n = SerialPort.InBufferCount;
            byte[] Received = SerialPort.InputArray();
            
            for (int i = 0; i < n; i++) if (Index < myBuffer.Length) myBuffer[Index++] = Received[i];
            TimeOut = 5;
        }

        private void OnError()
        {
        }
         

   
        private void MainForm_Closed(object sender, EventArgs e)
        {
            // Closes the port only when it is open.
            if (SerialPort.PortOpen) SerialPort.PortOpen = false;
        }

        private void SetKeys()
        {
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Paint order: background, side strips, page buttons, then the page. Display copies only
        /// the middle strip, so the strips drawn here stay visible.
        /// </summary>
        private void MainForm_Paint_1(object sender, PaintEventArgs e)
        {
            e.Graphics.Clear(Draw.BackGroundColor);
            LeftPanel.Paint();
            RightPanel.Paint();
            Global();
            Draw.Display(e.Graphics, Draw.PageIndex);
        }

        
      
    }
}
