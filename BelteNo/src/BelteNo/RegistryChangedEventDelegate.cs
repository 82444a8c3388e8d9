/*
 * Declares a delegate type taking a sender and RegistryChangedEventArgs.
 */
namespace BelteNo
{
    public delegate void RegistryChangedEvent(object sender, RegistryChangedEventArgs e);
}
