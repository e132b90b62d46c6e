using System;
using System.Runtime.InteropServices;

namespace Valvinex.Imaging
{
	/// <summary>
	/// Summary description for Csfitsio.
	/// </summary>
	public class Csfitsio
	{
		/// <summary>
		/// Values follow the FITS BITPIX convention: a negative value marks floating point, and the
		/// magnitude is the bit width.
		/// </summary>
		public enum fitsBitpix{	BYTE_IMG = 8 ,
								  SHORT_IMG = 16,
								  LONG_IMG = 32,
                                  LONGLONG_IMG = 64,
								  FLOAT_IMG = -32,
								  DOUBLE_IMG = -64};
		public enum fitsDataType { TBIT =	1,
									   TBYTE = 11,
									   TLOGICAL = 14,
									   TSTRING=16,
                                       TUSHORT = 20,
									   TSHORT = 21,
									  TUINT = 30,
									  TINT = 31,
									  TULONG = 40 ,
									  TLONG = 41,
                                      /// <summary>
                                      /// Shares the value 41 with TLONG, so both names map to the
                                      /// same type code.
                                      /// </summary>
                                      TINT32BIT=41,
									  TFLOAT =42,
									  TLONGLONG=81,
									  TDOUBLE=82,
									  TCOMPLEX=83,
									  TDBLCOMPLEX=163};
		public enum ioMode{READONLY = 0, READWRITE =1 };

		public const string fitsdll= "cfitsio.dll";

		[DllImport(fitsdll)]
		static extern unsafe int ffopen(IntPtr *fptr, char []filename,int iomode,int *status);
		[DllImport(fitsdll)]
		static extern unsafe int ffinit(IntPtr *fptr, char []filename, int *status);
		[DllImport(fitsdll)]
        static extern unsafe int ffcrim(IntPtr fptr, int bitpix, int naxis, long* naxes, int* status);
		[DllImport(fitsdll)]
		static extern unsafe int ffuky(IntPtr fptr,int datatype,char []keyname,void *kvalue,char []comm,int *status);
		[DllImport(fitsdll)]
		static extern unsafe int ffuky(IntPtr fptr,int datatype,char []keyname,char []kvalue,char []comm,int *status);
		[DllImport(fitsdll)]
        static extern unsafe int ffppr(IntPtr fptr, int datatype, long firstelem, long nelem, void* array, int* status);
		[DllImport(fitsdll)]
		static extern unsafe int ffgpv(IntPtr fptr,int datatype, long firstelem,long nelem, void *nulval ,void *array, int *anynul,int *status);
		[DllImport(fitsdll)]
		static extern unsafe int ffclos(IntPtr fptr, int *status);
		[DllImport(fitsdll)]
		static extern unsafe int ffgipr(IntPtr fptr, int maxdim, int *bitpix, int *naxis, long *naxes, int *status);

		// variable definitions
		private IntPtr fitsPtr;
		/// <summary>
		/// Running status for the native calls. ResetStat clears it to zero.
		/// </summary>
		private int fitsStat = 0;
		private Exception lastExcep;

		// default constructors
		public Csfitsio(){}

		// read and write variables public
		// ********   PROPERTIES  ********
		public IntPtr FitsPtr{get{return fitsPtr;}}
        public void ResetStat() {fitsStat = 0;}
		public int Stat{get{return fitsStat;}}

		// ********   CALLS  ********
		// Each call passes fitsStat on, so after a failure the later calls do nothing and Stat
		// keeps the first error; an exception from the library is kept in lastExcep.
		static char[] CStr(string s){return (s + "\0").ToCharArray();}

		/// <summary>
		/// Creates the file, replacing one that exists.
		/// </summary>
		public unsafe int CallFitsCreateFile(string fileName)
		{
			IntPtr ptr;
			int stat = fitsStat;
			try
			{
				ffinit(&ptr, CStr("!" + fileName), &stat);
				fitsPtr = ptr;
			}
			catch (Exception e)
			{
				lastExcep = e;
				stat = -1;
			}
			return fitsStat = stat;
		}

		/// <summary>
		/// Opens the file; -1 when it can't be opened.
		/// </summary>
		public unsafe int CallFitsOpenFile(string fileName, ioMode mode)
		{
			IntPtr ptr;
			int stat = fitsStat;
			try
			{
				ffopen(&ptr, CStr(fileName), (int)mode, &stat);
				fitsPtr = ptr;
			}
			catch (Exception e)
			{
				lastExcep = e;
				stat = -1;
			}
			fitsStat = stat;
			return stat == 0 ? 0 : -1;
		}

		/// <summary>
		/// Creates a width x height image, with three planes when color.
		/// </summary>
		public unsafe int CallFitsCreateImage(fitsBitpix bitpix, int width, int height, bool color)
		{
			long* naxes = stackalloc long[3];
			naxes[0] = width;
			naxes[1] = height;
			naxes[2] = 3;
			int stat = fitsStat;
			try
			{
				ffcrim(fitsPtr, (int)bitpix, color ? 3 : 2, naxes, &stat);
			}
			catch (Exception e)
			{
				lastExcep = e;
				stat = -1;
			}
			return fitsStat = stat;
		}

		public unsafe int CallFitsUpdateKey(string key, double value, string comment)
		{
			return UpdateKey(key, fitsDataType.TDOUBLE, &value, comment);
		}

		public unsafe int CallFitsUpdateKey(string key, int value, string comment)
		{
			return UpdateKey(key, fitsDataType.TINT, &value, comment);
		}

		public unsafe int CallFitsUpdateKey(string key, string value, string comment)
		{
			int stat = fitsStat;
			try
			{
				ffuky(fitsPtr, (int)fitsDataType.TSTRING, CStr(key), CStr(value), CStr(comment), &stat);
			}
			catch (Exception e)
			{
				lastExcep = e;
				stat = -1;
			}
			return fitsStat = stat;
		}

		unsafe int UpdateKey(string key, fitsDataType type, void* value, string comment)
		{
			int stat = fitsStat;
			try
			{
				ffuky(fitsPtr, (int)type, CStr(key), value, CStr(comment), &stat);
			}
			catch (Exception e)
			{
				lastExcep = e;
				stat = -1;
			}
			return fitsStat = stat;
		}

		/// <summary>
		/// Writes nelem values from array, starting at the 1-based pixel firstelem.
		/// </summary>
		public unsafe int CallFitsWriteImg(fitsDataType type, int firstelem, int nelem, void* array)
		{
			int stat = fitsStat;
			try
			{
				ffppr(fitsPtr, (int)type, firstelem, nelem, array, &stat);
			}
			catch (Exception e)
			{
				lastExcep = e;
				stat = -1;
			}
			return fitsStat = stat;
		}

		/// <summary>
		/// Reads nelem values into array, starting at the 1-based pixel firstelem.
		/// </summary>
		public unsafe int CallFitsReadImg(fitsDataType type, int firstelem, int nelem, void* array)
		{
			int anynul;
			int stat = fitsStat;
			try
			{
				ffgpv(fitsPtr, (int)type, firstelem, nelem, null, array, &anynul, &stat);
			}
			catch (Exception e)
			{
				lastExcep = e;
				stat = -1;
			}
			return fitsStat = stat;
		}

		/// <summary>
		/// Image type and size: x by y pixels in n planes (n is 0 for a two-axis image).
		/// </summary>
		public unsafe int CallFitsGetImgParam(out int bitpix, out int naxis, out int x, out int y, out int n)
		{
			long* naxes = stackalloc long[3];
			naxes[0] = naxes[1] = naxes[2] = 0;
			int bp = 0, na = 0;
			int stat = fitsStat;
			try
			{
				ffgipr(fitsPtr, 3, &bp, &na, naxes, &stat);
			}
			catch (Exception e)
			{
				lastExcep = e;
				stat = -1;
			}
			bitpix = bp;
			naxis = na;
			x = (int)naxes[0];
			y = (int)naxes[1];
			n = (int)naxes[2];
			return fitsStat = stat;
		}

		public unsafe int CallFitsCloseFile()
		{
			int stat = fitsStat;
			try
			{
				ffclos(fitsPtr, &stat);
			}
			catch (Exception e)
			{
				lastExcep = e;
				stat = -1;
			}
			return fitsStat = stat;
		}
		
		// end of Csfitsio.cs

	}
}
