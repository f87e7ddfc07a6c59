namespace Microsoft.AspNetCore.Authorization
{
    /// <summary>
    /// Values run from 0 to 7. None is 0, which is default(Operate), so an unset field means no
    /// permission. The numbers matter wherever these values are stored or compared.
    /// </summary>
    public enum Operate
    {
        /// <summary>
        /// 허용안함
        /// </summary>
        None = 0,
        /// <summary>
        /// 읽기 권한
        /// </summary>
        Find = 1,

        /// <summary>
        /// 인쇄 권한
        /// </summary>
        Print = 2,

        /// <summary>
        /// 신규 등록 권한
        /// </summary>
        Insert = 3,

        /// <summary>
        /// 수정 및 삭제 권한
        /// </summary>
        Update = 4,
        /// <summary>
        /// 내용 삭제 권한
        /// </summary>
        Delete = 5,
        /// <summary>
        /// 신청 권한
        /// </summary>
        Submit = 6,

        /// <summary>
        /// 결재 권한
        /// </summary>
        Approval = 7,
    }
}
