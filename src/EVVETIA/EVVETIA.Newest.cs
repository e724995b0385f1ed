/*
 * Picks, for each pair of files on the command line, the one whose last write time does not
 * compare as older, then prints its path or copies it to a target path. StartUp parses the
 * arguments into three parallel lists plus a time resolution. CmdExe creates the AsyncFileIO
 * object that every copy shares, Run walks the pairs in order, and Newest decides and acts on one
 * pair. The first failing pair stops the whole run with an exception, so copies made for earlier
 * pairs remain.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace EVVETIA
{
public class newest:ICommand
{
List<string>ListFile1;
List<string>ListFile2;
List<string>ListTarget;
Teltavan.Time.CS.FileTimeResolution FileTimeRes;

Teltavan.File.Cpy.AsynchronousFileIO AsyncFileIO;

/// <summary>
/// The AsyncFileIO instance exists only while Run executes and is disposed in finally even when a
/// pair throws.
/// </summary>
public int CmdExe()
{
StartUp();

AsyncFileIO=null;
try
	{
	AsyncFileIO=new Teltavan.File.Cpy.AsynchronousFileIO(4);

	Run();
	}
finally
	{
	if(AsyncFileIO!=null)AsyncFileIO.Dispose();
	}

return 0;
}

void Run()
{
int ic=ListFile1.Count;
int it=ListTarget.Count;

if(ListFile2.Count!=ic)throw new Teltavan.InternalException();

for(int i=0;i<ic;i++)
	{
	// ListTarget can be shorter than the pair lists because the last group may omit its target.
	// Pairs past its end get null and are printed instead of copied.
	Newest(ListFile1[i],ListFile2[i],(i<it)?ListTarget[i]:null);
	}
}

void Newest(string PathName1,string PathName2,string PathTarget)
{
bool Result=true;

Teltavan.File.FindData FD1=Teltavan.File.FindFile.GetFindData(PathName1);
Teltavan.File.FindData FD2=Teltavan.File.FindFile.GetFindData(PathName2);

if(FD1!=null && (FD1.Attributes & FileAttributes.Directory)!=0)
	throw new Teltavan.UserException("\""+PathName1+"\" is a directory.");

if(FD2!=null && (FD2.Attributes & FileAttributes.Directory)!=0)
	throw new Teltavan.UserException("\""+PathName2+"\" is a directory.");

// Outcome table: if both exist, file1 is picked unless its time compares lower. If only file1
// exists, file1 is picked; if only file2 exists, file2 is picked; if neither exists, it is an
// error. Equal times keep file1.
if(FD2==null)
	{
	if(FD1==null)
		throw new Teltavan.UserException("Both files \""+PathName1+"\" and \""+PathName2+"\" does not exist.");
	}
else
	{
	if(FD1==null)
		{
		Result=false;
		}
	else
		{
		if(Teltavan.Time.CS.CompareFileTime(FD1.LastWriteTimeUtc,FD2.LastWriteTimeUtc,FileTimeRes)<0)
			Result=false;
		}
	}

if(Result)
	{
	if(PathTarget==null)
		{
		Console.WriteLine(PathName1);
		}
	else
		{
		try
			{
			Teltavan.File.Cpy.CopyFile(PathName1,PathTarget,false,AsyncFileIO);
			}
		catch(Exception Err)
			{
			throw new Teltavan.UserException("File copy error of \""+PathName1+"\" to \""+PathTarget+"\":\r\n"+EVVETIA.ExceptionMessage(Err));
			}
		}
	}
else
	{
	if(PathTarget==null)
		{
		Console.WriteLine(PathName2);
		}
	else
		{
		try
			{
			Teltavan.File.Cpy.CopyFile(PathName2,PathTarget,false,AsyncFileIO);
			}
		catch(Exception Err)
			{
			throw new Teltavan.UserException("File copy error of \""+PathName2+"\" to \""+PathTarget+"\":\r\n"+EVVETIA.ExceptionMessage(Err));
			}
		}
	}
}

void StartUp()
{
int i=0;
int State=0;

ListFile1=new List<string>(32);
ListFile2=new List<string>(32);
ListTarget=new List<string>(32);

FileTimeRes=Teltavan.Time.CS.FileTimeResolution.FAT;

string a;
int alen;

// Positional arguments cycle through file1, file2 and target in that order, so "a b t c d" gives
// the pairs (a,b→t) and (c,d) with no target. Only the last group can drop its target, because a
// shorter group earlier would shift every later path.
while((a=EVVETIA.Args.GetNext())!=null)
	{
	i++;
	alen=a.Length;
	if(alen<=0)goto Err;

	if(a[0]=='/')
		{
		alen-=2;
		if(alen<=0)goto Err;

		char oc=char.ToUpperInvariant(a[1]);

		// Only options of exactly three characters are accepted: /RF, /RU or /RN set the
		// resolution passed to CompareFileTime, and FAT is the default.
		if(oc=='R' && alen==1)
			{
			switch(char.ToUpperInvariant(a[2]))
				{
				case 'F':FileTimeRes=Teltavan.Time.CS.FileTimeResolution.FAT;break;
				case 'U':FileTimeRes=Teltavan.Time.CS.FileTimeResolution.UNIX;break;
				case 'N':FileTimeRes=Teltavan.Time.CS.FileTimeResolution.NTFS;break;
				default:goto Err;
				}
			continue;
			}
		goto Err;
		}

	string Path=a;
	if(!Teltavan.File.Parse.CheckPathForName(ref Path,true,true))goto Err;

	if(State==0)
		{
		ListFile1.Add(Path);
		State++;
		continue;
		}

	if(State==1)
		{
		ListFile2.Add(Path);
		State++;
		continue;
		}

	if(State==2)
		{
		ListTarget.Add(Path);
		State=0;
		continue;
		}
	}

// Catches a trailing lone first file: for example, "a b t c" leaves ListFile1 at 2 and ListFile2
// at 1.
if(ListFile2.Count<1 || ListFile2.Count!=ListFile1.Count)throw new Teltavan.UserException("Missing arguments.");

return;
Err:
throw new Teltavan.UserException("Error in argument #"+i+" \""+a+"\".");
}
}
}
