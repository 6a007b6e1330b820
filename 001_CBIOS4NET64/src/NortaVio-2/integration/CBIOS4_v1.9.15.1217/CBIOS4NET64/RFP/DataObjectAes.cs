namespace CBIOS4NET
{
    /// <summary>
    /// Provides access to Rijndael key, stored in cells of wrc
    /// </summary>
    public class DataObjectAesPrivate : DataObjectAesBase
    {
        #region Delegates

        /// <summary>
        /// Because it is nested, this delegate and the one in DataObjectAesSession are separate
        /// types despite having the same name and signature.
        /// </summary>
        delegate void __tc_SetKey_deleg(
            /* [in] */ RijndaelCryptKey key,
            /* [in] */ byte[] password); 

        #endregion
    }

    /// <summary>
    /// Provides access to Rijndael key, stored in session of wrc opened with session-type AES
    /// </summary>
    public class DataObjectAesSession : DataObjectAesBase
    {
        #region Delegates

        delegate void __tc_SetKey_deleg(
            /* [in] */ RijndaelCryptKey key,
            /* [in] */ byte[] password); 

        #endregion
    }
}
