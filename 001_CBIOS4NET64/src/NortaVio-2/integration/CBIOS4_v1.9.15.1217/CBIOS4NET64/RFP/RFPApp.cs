namespace CBIOS4NET
{
    /// <summary>
    /// Each CDO value is 100 above a DO value: CDOAppHash 111 is 100 + DOAppHash 0x0B, and
    /// CDOBinding 126 is 100 + DOBinding 0x1A. CDOExpirationDateTime 102 lines up with
    /// DOExpirationDateEx 0x02, not with DOExpirationDate 0x01.
    /// </summary>
    public enum DataObjectType
	{
        /// <summary>
        /// CDO_EXPIRATIONDATETIME
        /// </summary>
        CDOExpirationDateTime   = 102,

        /// <summary>
        /// CDO_NUMBEROFDAYS
        /// </summary>
        CDONumberOfDays         = 103,

        /// <summary>
        /// CDO_TIMEALLOWED
        /// </summary>
        CDOTimeAllowed          = 104,

        /// <summary>
        /// CDO_RUNCOUNTER
        /// </summary>
        CDORunCounter           = 105,

        /// <summary>
        /// CDO_PASSWORDHASH
        /// </summary>
        CDOPasswordHash         = 106,

        /// <summary>
        /// CDO_APPCRC
        /// </summary>
        CDOAppCRC               = 112,

        /// <summary>
        /// CDO_APPHASH
        /// </summary>
        CDOAppHash              = 111,

        /// <summary>
        /// CDO_BINDING
        /// </summary>
        CDOBinding               = 126,

        /// <summary>
        /// DO_EXPIRATIONDATE
        /// </summary>
        DOExpirationDate        = 0x01,

        /// <summary>
        /// DO_EXPIRATIONDATEX
        /// </summary>
        DOExpirationDateEx      = 0x02,

        /// <summary>
        /// DO_NUMBEROFDAYS
        /// </summary>
        DONumberOfDays          = 0x03,

        /// <summary>
        /// DO_TIMEALLOWED
        /// </summary>
        DOTimeAllowed           = 0x04,

        /// <summary>
        /// DO_RUNCOUNTER
        /// </summary>
        DORunCounter            = 0x05,

        /// <summary>
        /// DO_PASSWORDHASH
        /// </summary>
        DOPasswordHash          = 0x06,

        /// <summary>
        /// DODWORD (0x09) is listed before DONetLicence (0x08), and DOMemory (0x0D) comes near the
        /// end. 0x07, 0x0A and 0x19 have no member.
        /// </summary>
        DODWORD					= 0x09,

        /// <summary>
        /// DO_NETLICENCE
        /// </summary>
        DONetLicence			= 0x08,

        /// <summary>
        /// DO_APPHASH
        /// </summary>
        DOAppHash           = 0x0B,

        /// <summary>
        /// DO_APPCRC
        /// </summary>
        DOAppCRC            = 0x0C,		

        /// <summary>
        /// DO_RSA
        /// </summary>
	    DORsa		        = 0x0E,

        /// <summary>
        /// DO_RSA_DISTRIBUTOR
        /// </summary>
        DORsaDistibutor     = 0x0F,

        /// <summary>
        /// DO_RSA_CLIENT
        /// </summary>
        DORsaClient         = 0x10,

        /// <summary>
        /// DO_AES
        /// </summary>
        DOAes               = 0x11,

        /// <summary>
        /// DO_AES_FIXED
        /// </summary>
        DOAesFixed          = 0x12,

        /// <summary>
        /// DO_AES_PRIVATE
        /// </summary>
        DOAesPrivate        = 0x13,

        /// <summary>
        /// DO_AES_SESSION
        /// </summary>
        DOAesSession        = 0x14,

        /// <summary>
        /// DO_RSA_EX
        /// </summary>
        DORsaEx             = 0x15,

        /// <summary>
        /// DO_AES_EX
        /// </summary>
        DOAesEx             = 0x16,

        /// <summary>
        /// DO_SIGNATURE
        /// </summary>
        DOSignature			= 0x17,

        /// <summary>
        /// DONetLicenceEx
        /// </summary>
		DONetLicenceEx		= 0x18,

        /// <summary>
        /// DO_MEMORY
        /// </summary>
        DOMemory			= 0x0D,

        /// <summary>
        /// DO_BINDING
        /// </summary>
		DOBinding			= 0x1A
	}

}
