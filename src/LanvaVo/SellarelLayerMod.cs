/*
 * Registers the relay network layer with Fusion once MelonLoader finishes initialising the mod,
 * which makes it selectable, and logs that it did so.
 */
using LabFusion.Network;
using LabFusion.Network.Sellarel;
using MelonLoader;

[assembly: MelonInfo(typeof(LanvaVo.SellarelLayerMod), "Sellarel Layer", "1.14.3", "LanvaVo")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace LanvaVo
{
    public sealed class SellarelLayerMod : MelonMod
    {
        public override void OnLateInitializeMelon()
        {
            NetworkLayer.RegisterLayer<SellarelNetworkLayer>();

            LoggerInstance.Msg("Sellarel registered as a selectable Fusion network layer.");
        }
    }
}
