namespace BRARARIO.Common
{
    /// <summary>
    /// Values start at 1, so a default of 0 matches no visit kind.
    /// </summary>
    public enum VisitType
    {
        /// <summary>
        /// 门诊
        /// </summary>
        门诊 = 1,
        /// <summary>
        /// 急诊
        /// </summary>
        急诊 = 2,
        /// <summary>
        /// 急诊留观
        /// </summary>
        急诊留观 = 3,
        /// <summary>
        /// 住院
        /// </summary>
        住院 = 4
    }
}
