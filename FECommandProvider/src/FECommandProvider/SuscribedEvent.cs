/*
 * Pairs a state monitor with its subscriber count; Dispose releases it as SystemState, otherwise
 * RegistryState, then clears it.
 */
using Microsoft.WindowsMobile.Status;

namespace FECommandProvider
{
  public class SuscribedEvent
  {
    public StateBase state;
    public int Suscribers;

    public void Dispose()
    {
      if (state != null)
      {
        if (state is SystemState)
        {
          ((SystemState)state).Dispose();
        }
        else
            ((RegistryState)state).Dispose();
        state = null;
      }
    }
  }
}
