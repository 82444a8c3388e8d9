namespace BelteNo
{
    /// <summary>
    /// Marks a form that hosts FEWidgetsControl as a program of its own, so the control takes the
    /// application folder from its assembly instead of the Today item's registry setting.
    /// </summary>
    public interface IFormMarker
    {
    }
}
