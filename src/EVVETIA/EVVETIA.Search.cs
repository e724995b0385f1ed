/*
 * Searches the lines of matching files for a regular expression. When a replacement is given, it
 * shows the replaced lines or, with /X, writes them back. StartUp reads the path, the search text,
 * the optional replacement and the flags. CmdExe prepares the Regex under the chosen culture and
 * starts ProcDir, which recurses like the sort command and adds each matching or changed line to
 * LineCount. That count, capped at 254, becomes the exit code, so 0 means nothing was found.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Teltavan;
using Teltavan.File;
using static Teltavan.Rand;

namespace EVVETIA
{
public unsafe class search:ICommand
{
string ArgPathDir;
string ArgPathMask;
Txt.BomCode OptICode;
Txt.BomCode OptOCode;
int OptIPage;
int OptOPage;
bool OptO;
bool OptN;
bool OptU;
bool OptL;
bool OptR;
bool OptS;
bool OptX;
bool OptV;
bool OptQ;

CultureInfo CultInfo;

string SearchString;
string ReplaceString;
bool DoReplace;

Regex RegexSearch;

int LineCount;

public int CmdExe()
{
StartUp();

LineCount=0;

try
	{
	Thread.CurrentThread.CurrentCulture=CultInfo;

	// /Q suppresses all per-line output, so it overrides /V.
	if(OptQ)OptV=false;

	if(!DoReplace)
		{
		// A plain search never writes, so files are opened read-only and shared regardless of /X.
		OptX=false;

		if(OptV)
			{
			Console.WriteLine("Search: "+Teltavan.Str.StringEscapeNumberSignStd(SearchString));
			Console.WriteLine("Only searching, no replace.");
			Console.WriteLine();
			}

		// Without /R the search text is literal: it is escaped for Regex. In replace mode every $
		// in the replacement is also doubled, so it is not read as a group reference.
		if(!OptR)SearchString=Regex.Escape(SearchString);
		}
	else
		{
		if(OptV)
			{
			Console.WriteLine(" Search: "+Teltavan.Str.StringEscapeNumberSignStd(SearchString));
			Console.WriteLine("Replace: "+Teltavan.Str.StringEscapeNumberSignStd(ReplaceString));
			if(OptX)
				{
				Console.WriteLine("Files will be modified.");
				}
			else
				{
				Console.WriteLine("Only displaying results.");
				}
			Console.WriteLine();
			}

		if(!OptR)
			{
			SearchString=Regex.Escape(SearchString);
			ReplaceString=ReplaceString.Replace("$","$$");
			}
		}

	RegexOptions ro=RegexOptions.Compiled|RegexOptions.Singleline;
	// With /L the case-insensitive match follows the thread culture set above.
	if(OptL)ro|=RegexOptions.IgnoreCase;

	RegexSearch=new Regex(SearchString,ro);

	ProcDir(ArgPathDir,ArgPathMask);
	}
finally
	{
	// The thread culture is reset to invariant, not to its previous value.
	Thread.CurrentThread.CurrentCulture=CultureInfo.InvariantCulture;
	}

// For example, 300 matching lines give exit code 254, the same as exactly 254 lines.
if(LineCount<=254)return LineCount;

return 254;
}

void ProcDir(string PathDir,string PathMask)
{
List<string>DirList=null;
bool DoDirList=OptS && PathMask=="*";
if(DoDirList)DirList=new List<string>(256);

using(FindFile ff=new FindFile(PathDir+PathMask))
foreach(FindData fd in ff)
	{
	if((fd.Attributes & (FileAttributes.Hidden|FileAttributes.System))!=0)continue;

	if((fd.Attributes & FileAttributes.Directory)!=0)
		{
		if(DoDirList)DirList.Add(fd.Name);
		continue;
		}

	string FullPath=PathDir+fd.Name;

	// With /X the file is opened for writing and unshared, because it may be truncated and
	// rewritten below.
	using(FileStream fs=Ext.Open(FullPath,FileMode.Open,OptX
		? FileAccess.ReadWrite
		: FileAccess.Read,OptX
		? FileShare.None
		: FileShare.Read
		))
		{
		Ext.LimitFileSizeInt(fs.Length);

		Txt txt=new Txt(fs);

		Txt.BomCode Code;
		string a;

		Code=txt.BomRead();

		if(Code==Txt.BomCode.None)
			Code=OptICode;

		txt.SetEncoding(Txt.BomCreateEncoding(Code,OptIPage));

		txt.StartRead();

		bool DoFile=false;

		if(!DoReplace)
			{
			while((a=txt.ReadLine())!=null)
				{
				bool IsMatch=RegexSearch.IsMatch(a);

				if(IsMatch)
					{
					LineCount++;
					if(!OptQ)
						{
						if(OptV)
							{
							Console.WriteLine(FullPath+"\t"+a);
							}
						else
							{
							// Without /V only the file name is printed, once, on its first match.
							// LineCount still counts every matching line.
							if(!DoFile)Console.WriteLine(FullPath);
							}
						}
					DoFile=true;
					}
				}
			}
		else
			{
			List<string>NewTxt=new List<string>(1024);
			while((a=txt.ReadLine())!=null)
				{
				string b=RegexSearch.Replace(a,ReplaceString);

				// A line counts as changed only if the replacement altered its text; a match
				// replaced by identical text is not counted.
				if(b!=a)
					{
					LineCount++;
					if(!OptQ)
						{
						if(OptV)
							{
							Console.WriteLine(FullPath+"\t"+a+"\t"+b);
							}
						else
							{
							if(!DoFile)Console.WriteLine(FullPath);
							}
						}
					DoFile=true;
					}

				NewTxt.Add(b);
				}

			// The file is rewritten only when /X is set and at least one line changed. It is
			// truncated and written with the same encoding rules as the sort command.
			if(DoFile && OptX)
				{
				fs.SetLength(0);

				if(OptU)txt.NewLine="\n";
				if(OptO)Code=OptOCode;
				if(!OptN)txt.BomWrite(Code);

				txt.SetEncoding(Txt.BomCreateEncoding(Code,OptO ? OptOPage : OptIPage));

				txt.StartWrite();
				foreach(string i in NewTxt)
					{
					txt.WriteLine(i);
					}
				txt.Flush();
				}
			}
		}
	}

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
int ArgCnt=0;

OptICode=Txt.BomCode.None;
OptOCode=Txt.BomCode.None;
OptIPage=Teltavan.File.Ext.SystemANSICodePage;
OptOPage=OptIPage;
OptO=false;
OptN=false;
OptU=false;
OptL=false;
OptR=false;
OptS=false;
OptX=false;
OptV=false;
OptQ=false;

DoReplace=false;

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
		if(alen<0)goto Err;

		if(alen==0)
			{
			switch(char.ToUpperInvariant(a[1]))
				{
				// These single letters are rejected outright; /O only works with an encoding code
				// after it.
				case 'M':goto Err;
				case 'O':goto Err;
				case 'P':goto Err;
				case 'T':goto Err;
				case 'W':goto Err;
				
				case 'N':OptN=true;continue;
				case 'U':OptU=true;continue;
				case 'L':OptL=true;continue;
				case 'R':OptR=true;continue;
				case 'S':OptS=true;continue;
				case 'X':OptX=true;continue;
				case 'V':OptV=true;continue;
				case 'Q':OptQ=true;continue;
				// /C alone sets the culture name "." for CreateCulture, while /C followed by text
				// passes that text instead.
				case 'C':CultName=".";continue;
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

	// Positional order is fixed: path and mask, then search text, then replacement. A third
	// positional argument switches the command into replace mode.
	if(ArgCnt==0)
		{
		if(!Parse.SplitPathForDir(a,out ArgPathDir,out ArgPathMask,true,true))goto Err;
		}
	else if(ArgCnt==1)
		{
		SearchString=Str.StringUnescapeNumberSign(a);
		}
	else if(ArgCnt==2)
		{
		ReplaceString=Str.StringUnescapeNumberSign(a);
		DoReplace=true;
		}
	else
		{
		goto Err;
		}

	ArgCnt++;
	continue;
	}

CultInfo=Format.CreateCulture(CultName);

// At least the path and the search text are required.
if(ArgCnt<2)throw new UserException("Missing arguments.");

return;
Err:
throw new UserException("Error in argument #"+i+" \""+a+"\".");
}
}
}
