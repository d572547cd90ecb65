namespace MoxiSdk.Avatar
{
    /// <summary>
    /// MoxiAvatar's move controller: MoxiAvatar holds one and calls none of its members, so it has none
    /// </summary>
    internal class AvatarMoveController
    {
    }
}
