using TemplateObjet.ParamsControl;

namespace RepCommon
{
    /// <summary>Un objet qui donne la règle d'arrondi de ses prix (bons, soldes).</summary>
    public interface IOptionOArondi
    {
        TypeParametre.Arrondi GetArrondi();
    }
}
