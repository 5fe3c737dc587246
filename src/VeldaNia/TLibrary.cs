/*
 * Draws named library items, each an on or off state, onto a Graphics surface from shape rows held
 * in a DataSet. The constructor reads the Drawing, Items and Colors tables, builds pens and
 * brushes, and loads a set of 16x16 bitmaps. Draw looks up an item by name and walks consecutive
 * drawing steps. It turns each step's coordinate expression into pixels against a target rectangle
 * through EvaluateCoord and Stack, which share a small accumulator stack.
 */
using System.Drawing;
using System.Collections;
using System;
using System.Windows.Forms;
using System.Data;
namespace VisualRenvorio
{
	public partial class TLibrary
	{
		/// <summary>
		/// Target area whose edges stand in for the L, T, R and B tokens in coordinate expressions.
		/// </summary>
		public struct TRect
		{
			public int Left;
			public int Top;
			public int Right;
			public int Bottom;
			public TRect(int X1, int Y1, int X2, int Y2)
			{
				Left = X1;
				Top = Y1;
				Right = X2;
				Bottom = Y2;
			}
		}
		/// <summary>
		/// One drawing step. Its coordinates stay as expression strings and are evaluated on each
		/// Draw call. Last marks the final step of an item's run.
		/// </summary>
		public struct TDrawObject
		{
			public int Idx;
			public int State;
			public int Shape;
			public SolidBrush Brush;
			public Pen Pen;
			public string X1;
			public string Y1;
			public string X2;
			public string Y2;
			public bool Last;
		}
		/// <summary>
		/// Off and On hold the index into DrawObjects of the first step for state 0 and state 1, or
		/// -1 when no such step exists.
		/// </summary>
		public struct TItem
		{
			public int Idx;
			public string Name;
			public int Off;
			public int On;
		}
		
		public System.Drawing.Imaging.ImageAttributes ImgAttr;
		public TDrawObject[] DrawObjects;
		public TItem[] Items;
		
		/// <summary>
		/// Slot 0 is the running result and higher slots hold pending operators. StackPW points at
		/// the top. EvaluateCoord resets both before each expression.
		/// </summary>
		private int[] StackItems = new int[10];
		private int StackPW;
		private string CurrentFolder;
		private System.Drawing.Bitmap[] ImgActive;
		private System.Drawing.Bitmap[] ImgInactive;
		private DataSet dsLibrary;
		
		public TLibrary(DataSet ds, string Folder)
		{
			CurrentFolder = Folder;
			
			dsLibrary = ds;
			DrawObjects = new TDrawObject[dsLibrary.Tables["Drawing"].Rows.Count];
			Items = new TItem[dsLibrary.Tables["Items"].Rows.Count];
			
			ImgAttr = new System.Drawing.Imaging.ImageAttributes();
			// Fuchsia pixels become transparent wherever images are drawn with ImgAttr, so
			// placeholder bitmaps filled with fuchsia draw nothing.
			ImgAttr.SetColorKey(Color.Fuchsia, Color.Fuchsia);
			
			DataTable dt;
			string[] imgFiles = {"Light", "Siren", "Fan1", "Fan2"};
			int i, j;
			DataRow dr;
			int n, m;
			
			ImgActive = new System.Drawing.Bitmap[imgFiles.Length];
			ImgInactive = new System.Drawing.Bitmap[imgFiles.Length];
			
			for (i = 0; i < imgFiles.Length; i++)
			{
				// For example, index 2 loads Fan1_0.bmp as its inactive image and Fan1_1.bmp as
				// its active one, used by picture shape 102.
				for (j = 0; j < 2; j++)
					LoadBmp(imgFiles[i] + "_" + Convert.ToString(j) + ".bmp", i, j);
			}
			
			dt = dsLibrary.Tables["Drawing"];
			for (n = 0; n < dt.Rows.Count; n++)
			{
				dr = dt.Rows[n];
				
				DrawObjects[n].Idx = Convert.ToInt16(dr["Idx"].ToString());
				DrawObjects[n].State = Convert.ToInt16(dr["State"].ToString());
				DrawObjects[n].Shape = Convert.ToInt16(dr["Shape"].ToString());
				DrawObjects[n].Brush = new SolidBrush(ColorNameToRGB(dr["BrushColor"].ToString()));
				DrawObjects[n].Pen = new Pen(ColorNameToRGB(dr["PenColor"].ToString()));
				DrawObjects[n].X1 = dr["X1"].ToString();
				DrawObjects[n].Y1 = dr["Y1"].ToString();
				DrawObjects[n].X2 = dr["X2"].ToString();
				DrawObjects[n].Y2 = dr["Y2"].ToString();
				DrawObjects[n].Last = dr["Last"].ToString() == "Y";
			}
			
			dt = dsLibrary.Tables["Items"];
			for (m = 0; m < dt.Rows.Count; m++)
			{
				dr = dt.Rows[m];
				
				Items[m].Idx = Convert.ToInt16(dr["Idx"].ToString());
				Items[m].Name = dr["Name"].ToString();
				// Runs only after every DrawObject is filled, because IndexOf scans the whole
				// array.
				Items[m].Off = IndexOf(Items[m].Idx, 0);
				Items[m].On = IndexOf(Items[m].Idx, 1);
			}
		}
		
		/// <summary>
		/// Returns the first step matching both item index and state, or -1.
		/// </summary>
		private int IndexOf(int Index, int State)
		{
			int result = -1;
			for (int i = 0; i < DrawObjects.Length; i++)
			{
				if (DrawObjects[i].Idx == Index && DrawObjects[i].State == State)
				{
					result = i;
					break;
				}
			}
			
			return result;
		}
		
		private Color ColorNameToRGB(string ColorName)
		{
			Color result = Color.FromArgb(0, 0, 0);
			DataTable dt = dsLibrary.Tables["Colors"];
			DataRow dr;
			// Single quotes are doubled so names containing apostrophes still form a valid Select
			// filter. A null name is searched as empty.
			DataRow[] drRows = dt.Select(string.Format("Name = '{0}'", (ColorName ?? "").Replace("'", "''")));
			
			// Names not found in Colors fall back to black.
			if (drRows.Length > 0)
			{
				dr = drRows[0];
				result = Color.FromArgb(Convert.ToInt16(dr["R"].ToString()), Convert.ToInt16(dr["G"].ToString()), Convert.ToInt16(dr["B"].ToString()));
			}
			
			return result;
		}
		
		/// <summary>
		/// Draws the named item in state 0, or in its On state for any other AState, scaled to R.
		/// </summary>
		public void Draw(Graphics ACanvas, string AName, int AState, TRect R)
		{
			int AItem = -1;
			TDrawObject o;
			
			for (int i = 0; i < Items.Length; i++)
			{
				if (Items[i].Name == AName)
				{
					if (AState == 0)
						AItem = Items[i].Off;
					else
						AItem = Items[i].On;
					break;
				}
			}
			
			// Nothing is drawn when the name is unknown or the item has no step for that state.
			if (AItem != -1)
			{
				// Steps are read one after another from the start index until one has Last set, so
				// an item-state's rows must sit together in the Drawing table.
				do
				{
					int x1, y1, x2, y2, cx, cy;
					
					o = DrawObjects[AItem];
					x1 = EvaluateCoord(o.X1, R);
					y1 = EvaluateCoord(o.Y1, R);
					x2 = EvaluateCoord(o.X2, R);
					y2 = EvaluateCoord(o.Y2, R);
					
					// Width and height come from the two evaluated corners. For example, x1=10 and
					// x2=30 give cx=20.
					cx = x2 - x1;
					cy = y2 - y1;
					
					switch (o.Shape)
					{
						case 0: // Ellipse
							ACanvas.FillEllipse(o.Brush, x1, y1, cx, cy);
							ACanvas.DrawEllipse(o.Pen, x1, y1, cx, cy);
							break;
							
						case 1: // Rectangle
							ACanvas.FillRectangle(o.Brush, x1, y1, cx, cy);
							ACanvas.DrawRectangle(o.Pen, x1, y1, cx, cy);
							break;
							
						case 2: // Line
							ACanvas.DrawLine(o.Pen, x1, y1, x2, y2);
							break;
							
						// Shapes 100 and up index the image arrays, so 100 to 103 map to Light,
						// Siren, Fan1 and Fan2. The state picks the inactive or active copy.
						default: // Picture
							System.Drawing.Bitmap img;
							
							if (AState == 0)
								img = ImgInactive[o.Shape - 100];
							else
								img = ImgActive[o.Shape - 100];
							
							// Only the top-left corner is used. The image is always drawn at
							// 16x16.
							ACanvas.DrawImage(img, new Rectangle(x1, y1, 16, 16),  0, 0, 16, 16, GraphicsUnit.Pixel, ImgAttr);
							break;
					}
					
					AItem += 1;
				}
				while (!o.Last);
			}
		}
		
		/// <summary>
		/// Applies operators strictly left to right with no precedence, and skips any other
		/// character. With Left=10 and Right=50, "R-L/#2" gives 50-10=40, then 40/2=20.
		/// </summary>
		private int EvaluateCoord(string S, TRect R)
		{
			string Token;
			int p = 0;
			
			StackPW = 0;
			StackItems[0] = 0;
			
			while (p < S.Length)
			{
				switch (S[p])
				{
					case '#':
						p += 1;
						Token = "";
						while (p < S.Length && Char.IsDigit(S[p]))
						{
							Token += S[p++];
						}
						Stack(TStackType.stNum, Convert.ToInt16(Token));
						break;
						
					case '*':
					case '/':
					case '+':
					case '-':
						Stack(TStackType.stOperator, S[p]);
						p += 1;
						break;
						
					case 'L':
						Stack(TStackType.stNum, R.Left);
						p += 1;
						break;
						
					case 'T':
						Stack(TStackType.stNum, R.Top);
						p += 1;
						break;
						
					case 'R':
						Stack(TStackType.stNum, R.Right);
						p += 1;
						break;
						
					case 'B':
						Stack(TStackType.stNum, R.Bottom);
						p += 1;
						break;
						
					default:
						p += 1;
						break;
				}
			}
			
			return StackItems[0];
		}
		
		/// <summary>
		/// An operator is pushed. A number either seeds the result when nothing is pending, or pops
		/// the top operator and applies it to slot 0 with this number.
		/// </summary>
		private void Stack(TStackType AType, int Value)
		{
			if (AType == TStackType.stOperator)
				StackItems[++StackPW] = Value;
			else if (StackPW == 0)
				StackItems[0] = Value;
			else
			{
				switch ((char)StackItems[StackPW--])
				{
					case '*': StackItems[0] *= Value; break;
					case '/': StackItems[0] /= Value; break;
					case '+': StackItems[0] += Value; break;
					case '-': StackItems[0] -= Value; break;
				}
			}
		}
		
		/// <summary>
		/// If the file cannot be loaded, a fuchsia-filled 16x16 bitmap takes its place, so the
		/// picture draws transparent.
		/// </summary>
		public void LoadBmp(string bmpName, int ibmp, int State)
		{
			System.Drawing.Bitmap bmp;
			
			try
			{
				bmp = new System.Drawing.Bitmap(CurrentFolder + bmpName);
			}
			catch
			{
				bmp = new System.Drawing.Bitmap(16, 16);
				Graphics gx = Graphics.FromImage(bmp);
				gx.Clear(Color.Fuchsia);
			}
			
			if (State == 0)
				ImgInactive[ibmp] = bmp;
			else
				ImgActive[ibmp] = bmp;
		}
		/// <summary>
		/// Tells Stack whether a value is an operand or an operator character.
		/// </summary>
		public enum TStackType : int
		{
			stNum = 0,
			stOperator = 1
		}
	}
}
