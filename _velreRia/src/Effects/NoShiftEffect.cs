/*
 * Attaches the platform effect registered as torvolio.NoShiftEffect through Xamarin.Forms effect
 * routing.
 */
using Xamarin.Forms;

namespace _velreRia.Effects
{
    public class NoShiftEffect : RoutingEffect
    {
        public NoShiftEffect() : base("torvolio.NoShiftEffect")
        {
        }
    }
}
