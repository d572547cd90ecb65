namespace MoxiSdk.Avatar
{
    /// <summary>
    /// The avatar's root motion, worked out from its pivot foot
    /// </summary>
    internal class AvatarMoveController
    {
    }
}
