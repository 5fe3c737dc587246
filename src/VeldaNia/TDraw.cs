/*
 * Holds up to five pages of display items read from an XML drawing file and renders the selected
 * page from the latest 48-byte frame. LoadFromFile walks the XML and routes each element's text
 * through AsNodeType into the current page and item. Process copies a new frame into Buffer,
 * selects the page from byte 43, recomputes each signal and text item's 0/1 state through
 * StateParams, and redraws. Display paints the items into an off-screen bitmap and copies the
 * middle strip to the form. Vu-meters read 16-bit values from the frame's tail through GetAnalog.
 */
using System;
using System.Data;
using System.Xml;
using System.IO;
using System.Windows.Forms;
using System.Drawing;


namespace VisualRenvorio 
{
    public class TDraw
    {
        public enum TControlKind {ckSignal, ckDXF, ckTEXT, ckVuMeter, ckLINE, ckHLine};

        /// <summary>
        /// Fixed size of Pages; LoadFromFile can fill at most this many Page elements.
        /// </summary>
        private const int PagesMax = 5;
        /// <summary>
        /// Added to every X coordinate on load so drawings clear the 32-pixel left strip; Display
        /// also excludes this width on both sides.
        /// </summary>
        private const int RightMargin = 32;
        private const int TopMargin = 0;


        private	const int PosOutputsMax = 50;
        private const int NegOutputsMax = 8;
        private const int OutputsMax =  PosOutputsMax + NegOutputsMax;
        private const int InputsMax = 40;

        private const double  Pi = 3.1415926;
        private const int BridgeDevider = 11;  // 10k + 1k
        private const double ADCBit = 0.00292969;
        /// <summary>
        /// Volts per ADC count: 11 × 0.00292969 ≈ 0.0322266.
        /// </summary>
        private const double UBatRatio = BridgeDevider*ADCBit;

        public struct TVectorItem
        {
            public int X1, Y1;
            public int X2, Y2;
        }

        /// <summary>
        /// One drawable item. Kind holds a TControlKind value and State is 0 or 1. ParamsInt is
        /// read as a state-table index by GetState, as a 1-based io row by Macro, and as an analog
        /// channel by GetAnalog.
        /// </summary>
        public struct TItem
        {
            public int Kind;
            public int X1, Y1;
            public int X2, Y2;
            public string ParamsStr;
            public int ParamsInt;
            public TVectorItem[] Vector;
            public int State;
         }
    
        public struct TItems
        {
            public TItem[] Items;
        }

        public struct TPoint
        {
            public int X, Y;
        }
 

        TItems[] Pages = new TItems[PagesMax];

        int FPageIndex;
        int FPagesCount;
        /// <summary>
        /// Load cursors: ItemIndex is the item within the current page, and VectorIndex is the next
        /// vector slot of the current item.
        /// </summary>
        int ItemIndex;
        int VectorIndex; // dxf points
        string NodeName;
        TLibrary Library;
        DataSet dsIO;

        Bitmap wrkBitmap;
        Graphics wrkGx;
        System.Windows.Forms.Form FParent;

        
        /// <summary>
        /// The last processed frame. GetState and GetAnalog read from it, so it must be updated
        /// before a redraw.
        /// </summary>
        public byte[] Buffer;

        /// <summary>
        /// Kept in the same order as TNodeIndex, because AsNodeType casts the position returned by
        /// IndexOf to that enum; reordering one list means reordering the other.
        /// </summary>
        private string[] NodeNames = new string[] 
            {
                "PageCount", 
                "Kind", 
                "X1", 
                "Y1", 
                "X2", 
                "Y2", 
                "ParamsStr", 
                "ParamsInt", 
                "VectorCount", 
                "Vector"
            };

        public enum TNodeIndex 
        { 
            niPageCount,
            niKind,
            niX1,
            niY1,
            niX2,
            niY2,
            niParamsStr,
            niParamsInt,
            niVectorCount,
            niVector
        }; 

        public int PageIndex
        {
            get
            {
                return FPageIndex;
            }
            set
            {
                FPageIndex = value;
            }
        }
        
        public int PagesCount
        {
            get
            {
                return FPagesCount;
            }
        }

        private System.Drawing.Color FBackGroundColor;

        public Color BackGroundColor
        {
            get
            {
                return FBackGroundColor;
            }
        }
        public TDraw(System.Windows.Forms.Form Parent, TLibrary ALibrary, DataSet AdsIO)
        {
            Library = ALibrary;
            dsIO = AdsIO;
           
            // Starts as zeros with a final 0xFF, so any first frame whose last byte differs counts
            // as a change in Process.
            Buffer = new byte[48];
            for (int i = 0; i < Buffer.Length; i++) Buffer[i] = 0x00;
            Buffer[Buffer.Length-1] = 0xFF;
            
            PageIndex = 0;
            FParent = Parent;
            wrkBitmap = new Bitmap(Parent.Width,Parent.Height);
            wrkGx = Graphics.FromImage(wrkBitmap);

            FBackGroundColor = System.Drawing.Color.FromArgb(0,0,64);
        }

        /// <summary>
        /// Per GetState, each entry's low byte is a byte offset into the frame after the two header
        /// bytes, and its high byte is the bit mask tested there.
        /// </summary>
        private ushort[] StateParams = new ushort[] 
            {
                0x0100, 0x1000, 0x0101, 0x1001, 0x0102, 0x1002, 0x0103, 0x1003,
                0x0104, 0x1004, 0x0105, 0x1005, 0x0106, 0x1006, 0x0107, 0x1007,
                0x0108, 0x1008, 0x0109, 0x1009, 0x010A, 0x100A, 0x010B, 0x100B,
                0x010C, 0x100C, 0x010D, 0x100D, 0x010E, 0x100E, 0x010F, 0x100F,
                0x0110, 0x1010, 0x0111, 0x1011, 0x0112, 0x1012, 0x0113, 0x1013,
                0x0114, 0x1014, 0x0115, 0x1015, 0x0116, 0x1016, 0x0117, 0x1017,
                0x0118, 0x1018, 0x0119, 0x1019, 0x011A, 0x101A, 0x011B, 0x101B,
                0x011C, 0x101C,

                0x011D, 0x021D, 0x041D, 0x081D, 0x101D, 0x201D, 0x401D, 0x801D,
                0x011E, 0x021E, 0x041E, 0x081E, 0x101E, 0x201E, 0x401E, 0x801E,
                0x011F, 0x021F, 0x041F, 0x081F, 0x101F, 0x201F, 0x401F, 0x801F,
                0x0120, 0x0220, 0x0420, 0x0820, 0x1020, 0x2020, 0x4020, 0x8020,
                0x0121, 0x0221, 0x0421, 0x0821, 0x1021, 0x2021, 0x4021, 0x8021,

                0x0F2A, 0x102A
         };

        /// <summary>
        /// Returns -1 for an unknown name; AsNodeType's switch has no case for that value, so such
        /// elements are ignored.
        /// </summary>
        int IndexOf(string ANodeName)
        {
            int i, Result = -1;

            for (i = 0; i < NodeNames.Length; i++) if (NodeNames[i] == ANodeName)
            {
                Result = i;
                break; 
            }
 
            return Result;
        }

        private void AsNodeType(string Value)
        {
            switch ((TNodeIndex)IndexOf(NodeName))
            {
                case TNodeIndex.niPageCount:
                  // Allocates the page's item array. The PageCount element must come before that
                  // page's Object elements.
                  Pages[PageIndex].Items = new TItem[Convert.ToInt16(Value)] ;
                  break;
                case TNodeIndex.niKind:
                  Pages[PageIndex].Items[ItemIndex].Kind = Convert.ToInt16(Value);
                  break;
                case TNodeIndex.niX1:
                  // X is shifted by RightMargin; for example, a stored "10" becomes 42. Y is kept
                  // as stored.
                  Pages[PageIndex].Items[ItemIndex].X1 = Convert.ToInt16(Value)+RightMargin;
                  break;
                case TNodeIndex.niY1:
                  Pages[PageIndex].Items[ItemIndex].Y1 = Convert.ToInt16(Value);
                  break;
                case TNodeIndex.niX2:
                  Pages[PageIndex].Items[ItemIndex].X2 = Convert.ToInt16(Value)+RightMargin;
                  break;
                case TNodeIndex.niY2:
                  Pages[PageIndex].Items[ItemIndex].Y2 = Convert.ToInt16(Value);
                  break;
                case TNodeIndex.niParamsStr:
                    Pages[PageIndex].Items[ItemIndex].ParamsStr = Value;
                    break;
                case TNodeIndex.niParamsInt:
                    Pages[PageIndex].Items[ItemIndex].ParamsInt = Convert.ToInt16(Value);
                    break;
                case TNodeIndex.niVectorCount:
                    // Allocates the vector array and restarts VectorIndex. VectorCount must
                    // precede the item's Vector elements.
                    Pages[PageIndex].Items[ItemIndex].Vector = new TVectorItem[Convert.ToInt16(Value)];
                    VectorIndex = 0;
                    break;
                case TNodeIndex.niVector:

                    // Reads four fixed-width fields at offsets 0, 5, 10 and 15. For example, "0010
                    // 0020 0030 0040" gives the line (42,20)-(62,40) after the X shift.
                    int X1 = Convert.ToInt16(Value.Substring(0,4));
                    int Y1 = Convert.ToInt16(Value.Substring(5,4));
                    int X2 = Convert.ToInt16(Value.Substring(10,4));
                    int Y2 = Convert.ToInt16(Value.Substring(15,4));

                    Pages[PageIndex].Items[ItemIndex].Vector[VectorIndex].X1 = X1+RightMargin;
                    Pages[PageIndex].Items[ItemIndex].Vector[VectorIndex].Y1 = Y1;
                    Pages[PageIndex].Items[ItemIndex].Vector[VectorIndex].X2 = X2+RightMargin;
                    Pages[PageIndex].Items[ItemIndex].Vector[VectorIndex].Y2 = Y2;

                  VectorIndex++;
                  break;
            }
        }

        /// <summary>
        /// Depth-first walk: a Page element advances PageIndex, an Object element advances
        /// ItemIndex, and any other element's text is stored into the current item by AsNodeType.
        /// </summary>
        public void LoadFromFile(string FileName)
        {
            FileStream fs = new FileStream(FileName, FileMode.Open, FileAccess.ReadWrite);
            XmlTextReader xml = new XmlTextReader(fs);
            xml.XmlResolver = null;
            xml.WhitespaceHandling = WhitespaceHandling.None;

            int level = 0;
            // Starts at -1, so the first Page element lands on index 0.
            PageIndex = -1;
            ItemIndex = -1;


            while (xml.Read())
            {
                switch (xml.NodeType)
                {
                    case XmlNodeType.Element: NodeName = xml.Name;

                        if (NodeName == "Page") 
                        {
                            PageIndex++;
                            ItemIndex = -1;
                        }
                        else if (NodeName == "Object") Pages[PageIndex].Items[++ItemIndex].State = 0;
                        level++;
                        break;
                    
                    case XmlNodeType.Text: AsNodeType(xml.Value);
                        break;

                    case XmlNodeType.EndElement:
                        level--;
                        break;
					
					case XmlNodeType.Attribute: break;
				}
            }

            // The count is the last page index plus one; afterwards the view returns to page 0.
            FPagesCount = PageIndex+1;
            PageIndex = 0;
            
            fs.Close();
            xml.Close();
        }

        /// <summary>
        /// Redraws the whole page off-screen, so no trace of the previous frame remains. Kinds
        /// without a case here draw nothing.
        /// </summary>
        public void Display(System.Drawing.Graphics gx, int PageIndex)
        {
            TItem Item;

            wrkGx.Clear(BackGroundColor);
            
            for (int j = 0; j < Pages[PageIndex].Items.Length; j++)
            {
                Item = Pages[PageIndex].Items[j];

                switch ((TControlKind)Item.Kind)
                {
                    case TControlKind.ckSignal: 
                        Library.Draw(wrkGx, Item.ParamsStr, Item.State, new TLibrary.TRect(Item.X1, Item.Y1, Item.X2, Item.Y2));
                        break;
                    case TControlKind.ckTEXT: DrawText(wrkGx, Item);
                        break;
                    case TControlKind.ckDXF:
                        Pen p1 = new Pen(Color.White);
                        for (int i = 0; i < Item.Vector.Length; i++)
                        {
                            TVectorItem vi = Item.Vector[i];
                            wrkGx.DrawLine(p1, vi.X1, vi.Y1, vi.X2, vi.Y2);
                        }
                        break;

                    case TControlKind.ckVuMeter: DrawVuMeter(wrkGx, GetAnalog(Item.ParamsInt), Item.ParamsStr, new TLibrary.TRect(Item.X1, Item.Y1, Item.X2, Item.Y2));
                        break;

                }
              }

            // Copies only the area between the side strips, from x = 32 to Width − 32, leaving the
            // panels untouched.
            Rectangle r1 = new Rectangle(RightMargin, 0, FParent.Width-2*RightMargin, FParent.Height);
            gx.DrawImage(wrkBitmap, r1, r1, GraphicsUnit.Pixel);

        }

        /// <summary>
        /// Maps Value onto an upper half circle around the center of R, with radius s × width. Min
        /// lands at the left, Max at the right and the midpoint at the top. For example, with a
        /// width of 100 and s = 0.44, the midpoint maps to (Left+50, Top+6). Values below Min are
        /// clamped to Min.
        /// </summary>
        private TPoint VuToPt(double Value, double Min, double Max, double s, TLibrary.TRect R)
        {
            TPoint Result = new TPoint();
            double x0 = (R.Right-R.Left)/2;
            double y0 = (R.Bottom-R.Top)/2;

            if (Value < Min) Value = Min;

            s = (R.Right-R.Left)*s;

            // The angle falls from 180 at Min to 0 at Max. It is negated below because screen Y
            // grows downward.
            double a = (Max - Value)*(180/(Max-Min));

            Result.X = R.Left + Convert.ToInt16(s*System.Math.Cos(Pi/180*(-a))+x0) ;
            Result.Y = R.Top + Convert.ToInt16(s*System.Math.Sin(Pi/180*(-a))+y0) ;

            return Result;
        }

        /// <summary>
        /// Params has the form "Min;Max;ActiveMin;ActiveMax;Label". For example, "0;14;10;14;V"
        /// draws the scale 0, 2, …, 14, with 10 to 14 in green.
        /// </summary>
        public void DrawVuMeter(System.Drawing.Graphics gx, double Value, string Params, TLibrary.TRect R)
        {
            TPoint p1;
            int cnt;
            double delta, v;
            double Min = 0, Max = 0, ActiveMin = 0, ActiveMax = 0;
            string v1;
            TPoint c;
            int PSize;
            string stg;

            int PIndex = 0;
            bool ok = true;


            int n;
            do
            {  
                n = Params.IndexOf(';');
                if (n != -1) 
                {
                    v1 = Params.Substring(0, n);
                    try
                    {
                        switch (PIndex)

                        {
                            case 0: Min = Convert.ToSingle(v1);
                                break;
                            case 1: Max = Convert.ToSingle(v1);
                                break;
                            case 2: ActiveMin = Convert.ToSingle(v1);
                                break;
                            case 3: ActiveMax = Convert.ToSingle(v1);
                                break;
                        }
                    }
                    catch (Exception)
                    {
                        ok = false;
                        break;
                    }
                }

                // Drops the parsed field and its semicolon. When no semicolon remains, n is -1 and
                // nothing is removed, so Params is left holding the label.
                Params = Params.Remove(0, n+1);
                PIndex++;

            } while (n != -1);
         

            // If any number fails to parse, nothing is drawn.
            if (ok)
            {

                stg = Params;
                c.X = R.Left + (R.Right - R.Left)/2;
                c.Y = R.Top + (R.Bottom - R.Top)/2;
                Pen p = new Pen(Color.Black);
                SolidBrush sb = new SolidBrush(Color.Black);
                Font f = new Font("Arial", 10, FontStyle.Regular);
                // Eight labels span Min to Max in seven equal steps; for example, (14−0)/7 = 2.
                delta = (Max-Min)/7 ;
                v = Min;

                for (cnt = 0; cnt < 8; cnt++)
                {
                    v1 = string.Format("{0,2}", Convert.ToInt16(v));
 
                    p1 = VuToPt(v, Min, Max, 0.44, R);

                    SizeF s = gx.MeasureString(v1,f);
                    if ((v >= ActiveMin) && (v <= ActiveMax)) sb.Color = Color.Green;
                    else sb.Color = Color.Red;

                    gx.DrawString(v1, f, sb, p1.X - s.Width/2, p1.Y - s.Height/2);
 
                    v = v + delta;
                }
                p.Color = Color.White;
                // The dial radius is the distance from the center to the Min point on the 0.36
                // circle.
                p1 = VuToPt(Min, Min, Max, 0.36, R);
                PSize = c.X - p1.X;


                gx.DrawEllipse(p, c.X - PSize, c.Y - PSize, 2*PSize-1, 2*PSize);
                sb.Color = this.BackGroundColor;

                // Fills over the lower half of the circle with the background color, leaving an
                // arc.
                gx.FillRectangle(sb,c.X - PSize + 1, c.Y + 0, (PSize - 1)*2, PSize + 1);

                // Value × 10 is converted to an integer so one decimal can be printed; for
                // example, 12.5 gives "12.5 (V)".
                cnt = Convert.ToInt16(Value * 10);
                v1 = string.Format("{0}.{1} ({2})", cnt/10, cnt%10, stg);
                SizeF size = gx.MeasureString(v1, f);
                sb.Color = Color.White;
                gx.DrawString(v1, f, sb, c.X - size.Width/2 , c.Y + size.Height);

                p.Color = Color.Red;
                p1 = VuToPt(Value, Min, Max, 0.38, R);
                gx.DrawLine(p, c.X, c.Y, p1.X, p1.Y);

                p.Color = Color.Black;
                sb.Color = Color.White;
                gx.FillEllipse(sb, c.X - 8, c.Y - 8, 16, 16);
            }
        }


        /// <summary>
        /// Draws the item's text after %name substitution. It is white when the item has no io row,
        /// green when its state is 0 and red when its state is 1.
        /// </summary>
        public void DrawText(System.Drawing.Graphics gx, TItem Item)
        {
            string Value = Macro(Item.ParamsStr, Item.ParamsInt);

            SolidBrush sb = new SolidBrush(Color.Black);
            Font f = new Font("Arial", 10, FontStyle.Regular);

            if (Item.ParamsInt == 0) sb.Color = Color.White; 
            else if (Item.State == 0) sb.Color = Color.FromArgb(0,255,0); 
            else sb.Color = Color.FromArgb(255,0,0);

            gx.DrawString(Value, f, sb, Item.X1, Item.Y1);
        }


        /// <summary>
        /// Returns 1 if the selected bit is set and 0 otherwise; values outside 1 to
        /// StateParams.Length give 0. For example, an entry with low byte 3 and high byte 0x04
        /// tests mask 0x04 in Buffer[5].
        /// </summary>
        private int GetState(int Value)
        {
            ushort a, index;
            int State = 0;

            if ((Value >= 1) && (Value <= StateParams.Length))
            {
                index = a = StateParams[Value - 1];

                index &= 0xFF;
                a = (ushort)(a >> 8);

                State = (((Buffer[index+2] & a) == 0)? 0 : 1);
            }
            return State;
        }

        /// <summary>
        /// Reads a big-endian 16-bit value at byte 36 + 2·Index and scales it by UBatRatio. For
        /// example, bytes 0x01 0x00 give 256 × 0.0322266 ≈ 8.25.
        /// </summary>
        private double GetAnalog(int Index)
        {
            double Result;

            int index = 36;
            index +=  Index*2;
            Result = Buffer[index]*256 + Buffer[index+1];
            Result *= UBatRatio;

            Result = System.Math.Round(Result,2);

            return Result;
        }

        /// <summary>
        /// Stores the frame and redraws only if some byte differs. It returns true when the page or
        /// any item state changed, which tells the caller to repaint the page buttons.
        /// </summary>
        public bool Process(System.Drawing.Graphics gx, byte[] NewBuffer)
        {
            int pi;
            bool chg, Result;
    
            chg = Result = false;
            for (int i = 0; i < this.Buffer.Length;i++)
            {
                if (this.Buffer[i] !=  NewBuffer[i]) chg = true;
                this.Buffer[i] = NewBuffer[i];
            }

            if (chg) 
            {
                pi = PageIndex;
                // Byte 43 selects the page; an index at or above PagesCount falls back to page 0.
                if ((this.Buffer[43] >= 0) && (Buffer[43] < this.PagesCount))
                {
                    PageIndex = this.Buffer[43];
                }
                else 
                {
                    PageIndex = 0;
                }

                chg = false;    	
                // Updates items on every page, not just the visible one, so ActiveExists stays
                // current for all buttons.
                for (int i = 0; i < PagesCount; i++)
                {
                    for (int j = 0; j < Pages[i].Items.Length; j++)
                    {
                        TItem Item = Pages[i].Items[j];
                  	
                        if ((Item.Kind == (int)TControlKind.ckSignal) || (Item.Kind == (int)TControlKind.ckTEXT))
                        {
                            Pages[i].Items[j].State = GetState(Item.ParamsInt);
                            // Item is a copy taken before the update, so it still holds the old
                            // state for this comparison.
                            if (Item.State != Pages[i].Items[j].State) chg = true;
                        }
                    }
                }
                Display(gx, PageIndex);

                Result = ((pi != PageIndex) || chg);
            }
            return Result;
        }

        /// <summary>
        /// Reports whether any signal or text item on the page has a nonzero state; page indexes at
        /// or above PagesMax report false.
        /// </summary>
        public bool ActiveExists(int APageIndex)
        {
            bool Result = false;
            if (APageIndex < TDraw.PagesMax)
            {
                for (int j = 0; j < Pages[APageIndex].Items.Length; j++)
                {
                    TItem Item = Pages[APageIndex].Items[j];
                    
                    if ((Item.Kind == (int)TControlKind.ckSignal) || (Item.Kind == (int)TControlKind.ckTEXT)) if (Item.State != 0)
                    {
                        Result = true;
						break;	                        
                    }
                }
            }
            return Result;
        }

        /// <summary>
        /// When an io row is given (1-based), replaces "%name" with that row's Name. For example,
        /// AParamsInt 2 reads row 1.
        /// </summary>
        private string Macro(string AParamsStr, int AParamsInt)
        {
            string Result = AParamsStr;
            if (AParamsInt != 0)
            {
                DataTable dtIo = dsIO.Tables["io"];
                DataRow drIo = dtIo.Rows[AParamsInt-1];
                Result = AParamsStr.Replace("%name", drIo["Name"].ToString());
            }
            return Result;
        }
    }
}
