namespace Evmeto.Surveyor.Library.Configuration
{
    /// <summary>
    /// What PolicyPage generates, in the order of its Generate combo box
    /// </summary>
    public enum GenerateType
    {
        VisioAndWordDocument = 0,
        Visio = 1,
        Word = 2
    }
}
