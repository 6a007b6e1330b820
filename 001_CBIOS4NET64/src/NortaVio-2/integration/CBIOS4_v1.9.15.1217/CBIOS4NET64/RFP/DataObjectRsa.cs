/*
 * Declares delegate signatures for RSA key operations on a data object: making and checking a file
 * signature, clearing, generating and setting a key. Each one takes the password as a byte array.
 */
using System.Runtime.InteropServices;

namespace CBIOS4NET
{
    public class DataObjectRsa : DataObjectRsaBase
    {
        #region Delegates

        delegate void __tc_CalcFileSignature_deleg(
            /* [in] */ CBU2RSAKeyMode dwMode,
            /* [in] */ string fileName,
            /* [in] */ string signatureName,
            /* [in] */ byte[] password);

        delegate void __tc_ClearKey_deleg(
            /* [in] */ CBU2RSAKeyInfo keyInfo,
            /* [in] */ byte[] password); 
        
        delegate CBU2RSAKey __tc_Generate_deleg(
            /* [in] */ CBU2RSAKeyInfo keyInfo,
            /* [in] */ byte[] password);

        delegate void __tc_SetKey_deleg(
            /* [in] */ CBU2RSAKey key,
            /* [in] */ CBU2RSAKeyInfo keyInfo,
            /* [in] */ byte[] password);

        /// <summary>
        /// U1 marshals the returned bool as a single byte across an unmanaged boundary, not as the
        /// default four-byte Win32 BOOL.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        delegate bool __tc_ValidateFileSignature_deleg(
            /* [in] */ CBU2RSAKeyMode dwMode,
            /* [in] */ string fileName,
            /* [in] */ string signatureName,
            /* [in] */ byte[] password);
        


        #endregion
    }
}
