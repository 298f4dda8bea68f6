namespace Com.HP.App.HPTools.LogTools
{
    /// <summary>
    /// A logger that a registry reader may be given.
    /// </summary>
    public interface ILogger
    {
    }
}
