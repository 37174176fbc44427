namespace Fennetec.Addin.SW.Tests.Integration
{
    /// <summary>The three standard planes a SketchFixture can open a sketch on.</summary>
    public enum Plane { Front, Top, Right }
}
