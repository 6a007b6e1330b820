namespace Synevan.Resources
{
    // The code of the Synevan namespaces writes Resources.Anl.X, Resources.Apl.X and Resources.Dat.X:
    // these name the designer classes of Synevan.Localize.Resources, whose static members they inherit.
    public class Anl : Synevan.Localize.Resources.Anl { }

    /// <summary>
    /// Left empty on purpose; the static members come from the base class.
    /// </summary>
    public class Apl : Synevan.Localize.Resources.Apl { }

    public class Dat : Synevan.Localize.Resources.Dat { }
}
