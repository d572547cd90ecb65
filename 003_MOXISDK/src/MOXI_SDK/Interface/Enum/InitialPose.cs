namespace MoxiEnum
{
    /// <summary>
    /// MOXI 초기자세
    /// </summary>
    public enum InitialPose
    {
        /// <summary>
        /// Numbering starts at 1, so Sit is 2, Lie_down is 3, and 0 has no name.
        /// </summary>
        N_Pose = 1,
        Sit,
        Lie_down
    };
}
