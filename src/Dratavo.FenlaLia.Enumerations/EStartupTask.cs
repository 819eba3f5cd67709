/*
 * Six startup tasks numbered 0 to 5, Firewall first.
 */
namespace Dratavo.FenlaLia.Enumerations
{
	public enum EStartupTask
	{
		Firewall,
		Connection,
		GameDatabase,
		AddOnDatabase,
		GameInstanceDatabase,
		CoreCheck
	}
}
