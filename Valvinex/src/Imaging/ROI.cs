/*
 * Holds an axis-aligned rectangle of pixel coordinates as min, max and size per axis. HighestX and
 * HighestY are the upper bounds that the constructor and MoveTo clamp to. The setters keep the
 * three values on each axis consistent, and IsWithin tests a point against the rectangle.
 */
using System;

namespace Valvinex.Imaging
{
	/// <summary>
	/// Summary description for ROI.
	/// </summary>
	public class ROI
	{
		private int xMin;
		public int HighestX;
		private int xMax;
		private int xSize;
		private int yMin;
		public int HighestY;
		private int yMax;
		private int ySize;

		public ROI()
		{
		}

		/// <summary>
		/// Clamps the corners into 0..hX and 0..hY; for example (-5,10,700,50,640,480) gives x
		/// 0..640 with size 640, and y 10..50 with size 40.
		/// </summary>
		public ROI(int x1, int y1, int x2, int y2, int hX, int hY)
		{
			HighestX=hX;
			HighestY=hY;

			xMin = x1 > 0 ? x1:0;
			yMin = y1 > 0 ? y1:0;
			xMax = x2 < HighestX ? x2:HighestX;
			yMax = y2 < HighestY ? y2:HighestY;
			xSize = xMax - xMin;
			ySize = yMax - yMin;
		}

		public int NumPix
		{
			get{return xSize*ySize ;}
		}

		public double Diag
		{
			get{return Math.Sqrt(Math.Pow(xSize,2) + Math.Pow(ySize,2));}
		}
		/// <summary>
		/// XMin and YMin keep the size and move the max; XMax and YMax keep the min and change the
		/// size; XSize and YSize keep the min. None of the setters clamp.
		/// </summary>
		public int XMin
		{
			set
			{
				xMin = value;
				xMax = xMin + xSize;
			}
			get{return xMin;}
		}
		public int XMax
		{
			set
			{
				xMax = value;
				xSize = xMax - xMin;
			}
			get{return xMax;}
		}
		public int XSize
		{
			set
			{
				xMax = xMin + value;
				xSize = value;
			}
			get{return xSize;}
		}

		public int YMin
		{
			set
			{
				yMin = value;
				yMax = yMin + ySize;
			}
			get{return yMin;}
		}
		public int YMax
		{
			set
			{
				yMax = value;
				ySize = yMax - yMin;
			}
			get{return yMax;}
		}
		public int YSize
		{
			set
			{
				yMax = yMin + value;
				ySize = value;
			}
			get{return ySize;}
		}

		/// <summary>
		/// Centres the rectangle on (x,y) keeping its size, then shifts it back inside the upper
		/// bounds; for example xSize 40, HighestX 640 and x 630 give 610..650, shifted to 600..640.
		/// </summary>
		public void MoveTo(int x, int y)
		{ 
			xMin = x - xSize/2;
			if(xMin < 0)
			{
				xMax += -xMin;
				xMin = 0;
			}
			yMin = y - ySize/2;
			if(yMin < 0)
			{
				yMax += -yMin;
				yMin = 0;					
			}
			xMax = xMin + xSize;
			if(xMax > HighestX)
			{
				xMin -= (xMax - HighestX);
				xMax = HighestX;
			}
			yMax = yMin + ySize;
			if(yMax > HighestY)
			{
				yMin -= yMax - HighestY;
				yMax = HighestY;
			}
		}

		/// <summary>
		/// Both edges count as inside.
		/// </summary>
		public bool IsWithin(int x, int y)
		{
			if( x >= xMin && x <= xMax && y >= yMin && y <= yMax )
				return true;
			return false;
		}

		public override string ToString()
		{
			return string.Format("XY({0},{1})({2},{3})",xMin,yMin,xMax,yMax);
		}
	}
}
