namespace Fennetec.Addin.SW.Tests.Integration;

public partial class SwToTests
{
}
