namespace InovarMais.Core.Common
{
    /// <summary>Tipo numbers of the two activity types every school starts with.</summary>
    public enum AtividadeExtraTipo
    {
        Extracurricular = 1,
        CircumEscolar = 2
    }
}
