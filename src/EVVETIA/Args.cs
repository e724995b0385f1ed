namespace EVVETIA
{
	// ------- The command line that Main has opened -------
	public static class Args
	{
		public static string GetNext() {
			return EVVETIA.Args.GetNext();
		}
	}
}
