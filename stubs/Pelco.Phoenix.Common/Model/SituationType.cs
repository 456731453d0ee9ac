// Stand-in for Phoenix.Common's Pelco.Phoenix.Common.Model.SituationType.
namespace Pelco.Phoenix.Common.Model
{
    /// <summary>
    /// Category of a situation, taken from the first part of its type text.
    /// </summary>
    public enum SituationType
    {
        All,
        CustomSituation
    }
}
