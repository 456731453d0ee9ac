// Stand-in for Phoenix.Common's interfaces (Pelco.Phoenix.Common.Interfaces).
namespace Pelco.Phoenix.Common.Interfaces
{
    /// <summary>
    /// A window that a view model can close with a result.
    /// </summary>
    public interface ICloseable
    {
        bool? DialogResult { get; set; }

        void Close();
    }

    public interface ICloneable<out T>
    {
        T Clone();
    }
}
