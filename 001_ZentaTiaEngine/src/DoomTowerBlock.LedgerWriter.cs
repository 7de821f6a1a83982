/*
 * Makes the nested SilverLedger class implement the private ILedgerWriter contract.
 */
namespace ZentaTia.Engine;

public static partial class DoomTowerBlock
{
	public sealed partial class SilverLedger : ILedgerWriter
	{
	}

	/// <summary>
	/// Private, so only code inside DoomTowerBlock can name this interface.
	/// </summary>
	private interface ILedgerWriter { void Put(Entry entry); }
}
