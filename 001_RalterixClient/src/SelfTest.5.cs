namespace Ralterix.Client;

/// <summary>Самопроверка из самой игры.</summary>
internal static partial class SelfTest
{
}
