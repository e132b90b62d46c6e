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
		static extern unsafe int ffopen(uint *fptr, char []filename,int iomode,int *status);
		[DllImport(fitsdll)]
		static extern unsafe int ffinit(uint *fptr, char []filename, int *status);
		[DllImport(fitsdll)]
        static extern unsafe int ffcrim(uint fptr, int bitpix, int naxis, int* naxes, int* status);
		[DllImport(fitsdll)]
		static extern unsafe int ffuky(uint fptr,int datatype,char []keyname,void *kvalue,char []comm,int *status);
		[DllImport(fitsdll)]
		static extern unsafe int ffuky(uint fptr,int datatype,char []keyname,char []kvalue,char []comm,int *status);
		[DllImport(fitsdll)]
        static extern unsafe int ffppr(uint fptr, int datatype, int firstelem, int nelem, void* array, int* status);
		[DllImport(fitsdll)]
		static extern unsafe int ffgpv(uint fptr,int datatype, int firstelem,int nelem, float nulval ,void *array, int *anynul,int *status);
		[DllImport(fitsdll)]
		static extern unsafe int ffclos(uint fptr, int *status);
		[DllImport(fitsdll)]
		static extern unsafe int ffgipr(uint fptr, int maxdim, int *bitpix, int *naxis, int *naxes, int *status);

		// variable definitions
		private uint fitsPtr;
		/// <summary>
		/// Running status for the native calls. ResetStat clears it to zero.
		/// </summary>
		private int fitsStat = 0;
		private Exception lastExcep;

		// default constructors
		public Csfitsio(){}

		// read and write variables public
		// ********   PROPERTIES  ********
		public uint FitsPtr{get{return fitsPtr;}}
        public void ResetStat() {fitsStat = 0;}
		public int Stat{get{return fitsStat;}}
		
		// end of Csfitsio.cs

	}
}
