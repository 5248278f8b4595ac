namespace IXRARIX.ExamLibrary.Models
{
    /// <summary>
    /// Values shared with the center: the key the auth tokens are signed with and the token scopes.
    /// </summary>
    public static class ExamConstant
    {
        /// <summary>
        /// HS256 signing key of the X-Auth-AuthToken; it must encode to at least 32 bytes.
        /// </summary>
        public static readonly string JwtSecretKey = "YOUR_JWT_SECRET_KEY_OF_32_BYTES_OR_MORE";

        public static readonly string ScopeTeacher = "teacher";
        public static readonly string ScopeVisitor = "visitor";
    }
}
