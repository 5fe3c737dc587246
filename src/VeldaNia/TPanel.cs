/*
 * Paints a flat panel directly on a parent form: a filled background, a centred caption, and up to
 * two one-pixel bevel frames. The constructor only stores settings. Paint draws everything through
 * a Graphics created from the form and disposed at the end. The property setters repaint only when
 * the new value differs.
 */
using System.Drawing;
using System.Windows.Forms;
namespace VisualRenvorio
{
	public class TPanel
	{
		private System.Windows.Forms.Form FParent;
		private int FX1;
		private int FY1;
		private int FWidth;
		private int FHeight;
		private string FCaption;
		private TPanel.TBevel FBevelInner;
		private TPanel.TBevel FBevelOuter;
		private Color FColor;
		/// <summary>
		/// Set only inside Paint, so Frame3D can draw only during a Paint call.
		/// </summary>
		private Graphics gx;
		
		public TPanel(Form Parent, int X1, int Y1, int Width, int Height, string Caption, TBevel BevelInner, TBevel BevelOuter, Color AColor)
		{
			FParent = Parent;
			FX1 = X1;
			FY1 = Y1;
			FWidth = Width;
			FHeight = Height;
			FCaption = Caption;
			FBevelInner = BevelInner;
			FBevelOuter = BevelOuter;
			FColor = AColor;
		}
		
		public string Caption
		{
			get
			{
				return FCaption;
			}
			set
			{
				// An unchanged value skips the repaint.
				if (value != FCaption)
				{
					FCaption = value;
					Paint();
				}
			}
		}
		public TPanel.TBevel BevelInner
		{
			get
			{
				return FBevelInner;
			}
			set
			{
				if (value != FBevelInner)
				{
					FBevelInner = value;
					Paint();
				}
			}
		}
		public TPanel.TBevel BevelOuter
		{
			get
			{
				return FBevelOuter;
			}
			set
			{
				if (value != FBevelOuter)
				{
					FBevelOuter = value;
					Paint();
				}
			}
		}
		public Color Color
		{
			get
			{
				return FColor;
			}
			set
			{
				if (value != FColor)
				{
					FColor = value;
					Paint();
				}
			}
		}
		
		/// <summary>
		/// Draws the left and top edges with Color1 and the right and bottom edges with Color2,
		/// which gives the raised or sunken look.
		/// </summary>
		private void  Frame3D(int X1, int Y1, int X2, int Y2, Color Color1, Color Color2)
		{
			Pen myPen = new Pen(Color1);
			gx.DrawLine(myPen, X1, Y2, X1, Y1);
			gx.DrawLine(myPen, X1, Y1, X2, Y1);
			myPen.Color = Color2;
			gx.DrawLine(myPen, X2, Y1, X2, Y2);
			gx.DrawLine(myPen, X2, Y2, X1, Y2);
		}
		
		//****************************************************************************//
		public void  Paint()
		{
			
			gx = FParent.CreateGraphics();
			
			int x1, y1, x2, y2, i;
			TBevel b;
			System.Drawing.SizeF sz;
			
			Pen myPen = new Pen(Color.White);
			SolidBrush myBrush = new SolidBrush(FColor);
			System.Drawing.Font stringFont = new System.Drawing.Font("Arial", 8, System.Drawing.FontStyle.Regular);
			
			x1 = FX1;
			y1 = FY1;
			// Edges are inclusive. X1=10 and Width=100 give x2=109, the last filled column.
			x2 = x1 + FWidth - 1;
			y2 = y1 + FHeight - 1;
			gx.FillRectangle(myBrush, x1, y1, FWidth, FHeight);
			sz = gx.MeasureString(FCaption, stringFont);
			myBrush.Color = Color.Black;
			// Centres the text. Width 100 and text width 40 put it 30 pixels from the left edge.
			gx.DrawString(FCaption, stringFont, myBrush, x1 + (FWidth - sz.Width) / 2, y1 + (FHeight - sz.Height) / 2);
			
			//Plotting the outer and inner frames
			for (i = 0; i < 2; i++)
			{
				if (i == 0)
				{
					b = FBevelOuter;
				}
				else
				{
					b = FBevelInner;
				}
				
				Color c1, c2;
				
				// A frame with no bevel is drawn in the panel colour, so it blends into the
				// background.
				if (b == TBevel.bvNone)
				{
					c1 = FColor;
					c2 = FColor;
				}
				else if (b == TBevel.bvLowered)
				{
					c1 = Color.Gray;
					c2 = Color.White;
				}
				else
				{
					c1 = Color.White;
					c2 = Color.Gray;
				}
				
				Frame3D(x1, y1, x2, y2, c1, c2);
				
				// Shrinks by one pixel on every side so the inner bevel sits just inside the outer
				// one.
				x1++;
				y1++;
				x2--;
				y2--;
			}
			gx.Dispose();
		}
		public enum TBevel : int
		{
			bvLowered = 0,
			bvNone = 1,
			bvRaised = 2
		}
	}
}
