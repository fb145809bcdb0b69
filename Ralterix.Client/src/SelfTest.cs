#if DEBUG
using System.Reflection;

#pragma warning disable CS0169, CS0414, CS0219

namespace Ralterix.Client;

/// <summary>
/// Компилируемый рантайм-автотест клиента (только DEBUG).
/// </summary>
internal static partial class SelfTest
{
	const BindingFlags InstanceMember = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
	const int TkStartCell = 0, TkPlain = 1, TkBonus = 2, TkTrap = 3, TkFightCell = 4, TkRestCell = 5,
		TkShop = 6, TkGate = 7, TkFinish = 8;
}
#endif
