/*
 * Prints PwdNum random passwords, each built one character per mask entry by drawing an index from
 * a slice of a fixed 94-character pool. StartUp turns the first argument into the mask (either a
 * length, or one letter per position) and the optional second argument into the count. Run then
 * maps each mask type to a pool slice and applies the /C or /D repeat rule.
 */
using System;
using Teltavan;
using static Teltavan.Rand;

namespace EVVETIA
{
public unsafe class pwdgen:ICommand
{
enum PwdType{Alpha,DecDigit,HexDigit,Letter,Vocal,Consonant,LowerUpper,AllAndPunct}

PwdType[] PwdMask;
int PwdNum;
bool OptC;
bool OptD;

public int CmdExe()
{
StartUp();

Run();

return 0;
}

void Run()
{
// Pool layout by index: 0-5 are A-F, 6-15 digits, 16-21 lowercase vowels, 22-41 lowercase
// consonants, 42-47 uppercase vowels, 48-67 uppercase consonants and 68-93 punctuation. The
// Low/Hig slices below depend on this order, and Hig is the index just past each slice; for
// example, HexDigit spans 0..15 and Alpha spans 6..41.
string CharPool="ABCDEF0123456789aeiouybcdfghjklmnpqrstvwxzAEIOUYBCDFGHJKLMNPQRSTVWXZ!#$%'()*+,-./:;=?@[\\]_`{}~";
char[] CharPoolArray=CharPool.ToCharArray();
if(CharPoolArray.Length!=94)throw new InternalException();

int[] CharUsed=new int[CharPoolArray.Length];

int PwdLen=PwdMask.Length;

char[] TheChar=new char[PwdLen];

Rand32 r32=new Rand32();

// Decrements the field itself, so the body runs PwdNum times and PwdNum ends at -1.
while((PwdNum=PwdNum-1)>=0)
	{
	int Last=-1;

	for(int i=0;i<CharUsed.Length;i++){CharUsed[i]=0;}

	for(int i=0;i<PwdLen;i++)
		{
		int Low=6;
		int Hig=94;

		switch(PwdMask[i])
			{
			case PwdType.Alpha:
				Hig=42;
				break;
			case PwdType.DecDigit:
				Hig=16;
				break;
			case PwdType.HexDigit:
				Low=0;
				Hig=16;
				break;
			case PwdType.Letter:
				Low=16;
				Hig=42;
				break;
			case PwdType.Vocal:
				Low=16;
				Hig=22;
				break;
			case PwdType.Consonant:
				Low=22;
				Hig=42;
				break;
			case PwdType.LowerUpper:
				Hig=68;
				break;
			case PwdType.AllAndPunct:
				Hig=94;
				break;
			default:
				throw new InternalException();
			}

		int j;

		// /C takes precedence over /D when both are given. /C only forbids the same index twice in
		// a row, while /D forbids any index already used in the current password.
		if(OptC)
			{
			do
				{
				j=r32.Next(Low,Hig);
				}
			while(j==Last);
			Last=j;
			}
		else if(OptD)
			{
			int cnt=0;
			for(;;)
				{
				// With /D a mask can need more distinct characters than its slice holds, for
				// example seven V positions against six vowels, so the draw gives up after 100000
				// tries.
				if((cnt=cnt+1)>100000)
					{
					throw new UserException("Unable to generate password, only duplicates.");
					}

				j=r32.Next(Low,Hig);

				if(CharUsed[j]<=0)break;
				}

			CharUsed[j]++;
			}
		else
			{
			j=r32.Next(Low,Hig);
			}

		TheChar[i]=CharPoolArray[j];
		}

	Console.WriteLine(new string(TheChar));
	}
}

void StartUp()
{
int i=0;
int State=0;

PwdNum=10;
OptC=false;
OptD=false;

string a;
int alen;

while((a=EVVETIA.Args.GetNext())!=null)
	{
	i++;
	alen=a.Length;
	if(alen<=0)goto Err;

	if(a[0]=='/')
		{
		alen-=2;
		if(alen!=0)goto Err;

		switch(char.ToUpperInvariant(a[1]))
			{
			case 'C':OptC=true;continue;
			case 'D':OptD=true;continue;
			}
		goto Err;
		}

	if(State==0)
		{
		// A leading digit means a length from 1 to 1024 filled with LowerUpper. Otherwise each
		// letter of the argument sets one position's type, for example "VCVC".
		if(a[0]>=48 && a[0]<=57)
			{
			int i1;
			if(!Format.Int32TryParseArgOptHex(a,out i1) || i1<1 || i1>1024)goto Err;

			PwdMask=new PwdType[i1];

			while((i1=i1-1)>=0)
				{
				PwdMask[i1]=PwdType.LowerUpper;
				}
			}
		else
			{
			PwdMask=new PwdType[alen];

			for(int i1=0;i1<alen;i1++)
				{
				switch(char.ToUpperInvariant(a[i1]))
					{
					case 'A':PwdMask[i1]=PwdType.Alpha;continue;
					case 'D':PwdMask[i1]=PwdType.DecDigit;continue;
					case 'H':PwdMask[i1]=PwdType.HexDigit;continue;
					case 'L':PwdMask[i1]=PwdType.Letter;continue;
					case 'V':PwdMask[i1]=PwdType.Vocal;continue;
					case 'C':PwdMask[i1]=PwdType.Consonant;continue;
					case '*':PwdMask[i1]=PwdType.LowerUpper;continue;
					case '#':PwdMask[i1]=PwdType.AllAndPunct;continue;
					}

				goto Err;
				}
			}
		State++;
		continue;
		}

	if(State==1)
		{
		if(!Format.Int32TryParseArgOptHex(a,out PwdNum))goto Err;
		// The count runs from 1 to 268435456; if no second argument is given, it stays at the
		// default of 10.
		if(PwdNum<1 || PwdNum>256*1048576)goto Err;

		State++;
		continue;
		}

	goto Err;
	}

if(State<1)throw new UserException("Missing arguments.");

return;
Err:
throw new UserException("Error in argument #"+i+" \""+a+"\".");
}
}
}
