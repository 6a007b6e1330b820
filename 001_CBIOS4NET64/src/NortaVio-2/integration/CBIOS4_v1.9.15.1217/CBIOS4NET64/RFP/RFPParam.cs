/*
 * Defines RFP action codes, request encryption flag bits, activation record update modes, and a
 * read-only view of the user, project and parameter values.
 */
namespace CBIOS4NET.RFP
{
    /********************************************
     *             Enums & classes              *
     ********************************************/
    public enum ActionType
    {
        DO_SET = 0x01,
        DO_INC = 0x02,
        DO_DEC = 0x03,
        DO_CLEAR = 0x04,     
        DO_UNLIMITED = 0x05,
        DO_VERIFY = 0x06,
        DO_BIND = 0x00000002
    } 

    public enum RequestEncryptionMask
    {
         REQUEST_NONE       = 0x0,
	     REQUEST_TRANS_MARK = 0x01,
	     REQUEST_USER_ID    = 0x02,
	     REQUEST_PROJ_ID    = 0x04,
	     REQUEST_PARAM      = 0x08,
	     /// <summary>
	     /// OR of the four single-bit flags: 0x01 | 0x02 | 0x04 | 0x08 = 0x0F.
	     /// </summary>
	     REQUEST_ALL        = REQUEST_TRANS_MARK | REQUEST_PARAM | REQUEST_PROJ_ID | REQUEST_USER_ID
    }

    /// <summary>
    /// Activation record update mode
    /// </summary>
    public enum ActivationRecordUpdateMode
	{
		Update = 0x0,
		Overwrite = 0x1,
		Create = 0x2,
		Delete = 0x3,
		/// <summary>
		/// Check_Ignore (0x10) lies above the 0–3 range of the update modes, so a mode and a check
		/// can be combined without overlap. For example, Delete | Check_Ignore = 0x13.
		/// </summary>
		Check_Fails = 0x0,
		Check_Ignore = 0x10,
	}

    /// <summary>
    /// Common interface for rfpRequestParam and rfpParam
    /// </summary>
    public interface IRequestBaseParameters
    {
        uint? UserId
        {
            get;
        }

        uint? ProjectId
        {
            get;
        }

        uint? UserParameter
        {
            get;
        }

        RequestEncryptionMask NotEncryptedMask
        {
            get;
        }
    }
}
