/*
 * Sorts the lines of every matching file in place, one file at a time, optionally descending into
 * subdirectories. StartUp collects path/mask pairs and builds the comparer from /C and /L. CmdExe
 * hands each pair to ProcDir, which reads a whole file into memory, sorts it, truncates the same
 * stream and writes it back. The file stays open exclusively from the read to the rewrite, so
 * other opens are refused while it is truncated.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Teltavan;
using Teltavan.File;
using static Teltavan.Rand;

namespace EVVETIA
{
public unsafe class qsort:ICommand
{
List<CPathArg> PathArg;

private class CPathArg
{
public string PathDir;
public string PathMask;
}

Txt.BomCode OptICode;
Txt.BomCode OptOCode;
int OptIPage;
int OptOPage;
bool OptL;
bool OptO;
bool OptN;
bool OptU;
bool OptS;
bool OptQ;
bool OptV;

CultureInfo CultInfo;

MakeComparer<string> StringComp;

public int CmdExe()
{
StartUp();

foreach(CPathArg a in PathArg)
	{
	ProcDir(a.PathDir,a.PathMask);
	}

return 0;
}

void ProcDir(string PathDir,string PathMask)
{
List<string>DirList=null;
// When the mask is "*", the same enumeration already returns every subdirectory, so they are
// gathered here. Any other mask needs a separate QuickDirs listing at the end.
bool DoDirList=OptS && PathMask=="*";
if(DoDirList)DirList=new List<string>(256);

using(FindFile ff=new FindFile(PathDir+PathMask))
foreach(FindData fd in ff)
	{
	// Hidden and system entries are skipped here, so with the "*" mask hidden directories are not
	// recursed into.
	if((fd.Attributes & (FileAttributes.Hidden|FileAttributes.System))!=0)continue;

	if((fd.Attributes & FileAttributes.Directory)!=0)
		{
		if(DoDirList)DirList.Add(fd.Name);
		continue;
		}

	string FullPath=PathDir+fd.Name;

	if(!OptQ)Console.Write(FullPath);

	List<string>StrList=new List<string>(1024);

	using(FileStream fs=Ext.Open(FullPath,FileMode.Open,FileAccess.ReadWrite,FileShare.None))
		{
		Ext.LimitFileSizeInt(fs.Length);

		Txt txt=new Txt(fs);

		Txt.BomCode Code;
		string a;

		Code=txt.BomRead();

		// A BOM found in the file takes priority; /I only applies to files without one.
		if(Code==Txt.BomCode.None)
			Code=OptICode;

		txt.SetEncoding(Txt.BomCreateEncoding(Code,OptIPage));

		txt.StartRead();

		while((a=txt.ReadLine())!=null)
			{
			StrList.Add(a);
			}

		long Time=Stopwatch.GetTimestamp();

		StrList.Sort(StringComp);

		Time = Stopwatch.GetTimestamp() - Time;

		// Elapsed seconds are timestamp ticks divided by Stopwatch.Frequency, and they cover the
		// sort alone, not the reading or writing.
		if(!OptQ && OptV)Console.Write("\t{0:D} lines\t{1:F3} sec",StrList.Count,(double)Time/(double)Stopwatch.Frequency);

		// Output rules: /O replaces the detected encoding, /N skips writing a BOM, and /U writes
		// LF line endings. Otherwise the input encoding and code page are reused.
		fs.SetLength(0);

		if(OptU)txt.NewLine="\n";
		if(OptO)Code=OptOCode;
		if(!OptN)txt.BomWrite(Code);

		txt.SetEncoding(Txt.BomCreateEncoding(Code,OptO ? OptOPage : OptIPage));

		txt.StartWrite();
		foreach(string i in StrList)
			{
			txt.WriteLine(i);
			}

		txt.Flush();
		}

	if(!OptQ)Console.WriteLine();
	}//foreach

if(OptS)
	{
	if(DirList==null)DirList=FindFile.QuickDirs(PathDir,false);

	DirList.TrimExcess();

	foreach(string i in DirList)
		{
		ProcDir(PathDir+i+"\\",PathMask);
		}
	}
}

void StartUp()
{
int i=0;

PathArg=new List<CPathArg>(8);

OptICode=Txt.BomCode.None;
OptOCode=Txt.BomCode.None;
OptIPage=Teltavan.File.Ext.SystemANSICodePage;
OptOPage=OptIPage;
OptL=false;
OptO=false;
OptN=false;
OptU=false;
OptS=false;
OptQ=false;
OptV=false;

string a;
int alen;
string CultName=null;

while((a=EVVETIA.Args.GetNext())!=null)
	{
	i++;
	alen=a.Length;
	if(alen<=0)goto Err;

	if(a[0]=='/')
		{
		alen-=2;
		// Two-character options are flags. Longer options carry a value after the letter: an
		// encoding code for /I or /O, or a culture name for /C.
		if(alen<0)goto Err;

		if(alen==0)
			{
			switch(char.ToUpperInvariant(a[1]))
				{
				case 'L':OptL=true;continue;
				case 'N':OptN=true;continue;
				case 'U':OptU=true;continue;
				case 'S':OptS=true;continue;
				case 'Q':OptQ=true;continue;
				case 'V':OptV=true;continue;
				}
			goto Err;
			}

		switch(char.ToUpperInvariant(a[1]))
			{
			case 'I':
				if(!Format.ParseBomCode(a.Substring(2),out OptICode,out OptIPage))
					goto Err;
				continue;
			case 'O':
				if(!Format.ParseBomCode(a.Substring(2),out OptOCode,out OptOPage))
					goto Err;
				OptO=true;
				continue;
			case 'C':
				CultName=a.Substring(2);
				continue;
			}
		goto Err;
		}

	CPathArg P=new CPathArg();

	if(!Parse.SplitPathForDir(a,out P.PathDir,out P.PathMask,true,true))goto Err;

	PathArg.Add(P);
	continue;
	}

PathArg.TrimExcess();

CultInfo=Format.CreateCulture(CultName);

if(!string.IsNullOrEmpty(CultName))
	{
	// Comparer choice: a culture name gives a culture-aware comparer, case-insensitive with /L.
	// Without a culture name, /L gives ordinal ignore-case, and the default is plain ordinal.
	StringComp=new MakeComparer<string>(StringComparer.Create(CultInfo,OptL).Compare);
	}
else if(OptL)
	{
	StringComp=new MakeComparer<string>(StringComparer.OrdinalIgnoreCase.Compare);
	}
else
	{
	StringComp=new MakeComparer<string>(StringComparer.Ordinal.Compare);
	}

// At least one path argument is required.
if(PathArg.Count>=1)return;

throw new UserException("Missing arguments.");
Err:
throw new UserException("Error in argument #"+i+" \""+a+"\".");
}
}
}
