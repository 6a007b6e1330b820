using System;

namespace CBIOS4NET
{
	/********************************************
	 *               Exceptions                 *
	 ********************************************/

	/// <summary>
    /// Error codes.
	/// </summary>
	public enum CBIOSErrorCode
	{
        // cbios4net wrapper error codes
        CBIOS4NETERR_DO_NOT_SUPPORTED   =   0x70000005,
        /// <summary>
        /// Wrapper codes run from 0x70000001 to 0x70000005. They are positive and far above every
        /// other code in this enum, so a wrapper failure never shares a value with a box error.
        /// </summary>
        CBIOS4NETERR_TO_LONG_DO_NAME    =   0x70000004,
        CBIOS4NETERR_APP_NOT_OPENED     =   0x70000003,
        CBIOS4NETERR_TO_LONG_LABEL      =   0x70000002,
        CBIOS4NETERR_TO_LONG_PASSWORD   =   0x70000001,

        // RFP error codes (from rfp.h)
        RFPWARN_NO_SIGNATURE            =   1,
        /// <summary>
        /// The unchecked casts turn the high-bit constants into negative ints. For example,
        /// 0x80000100 + 1 is 0x80000101, which is -2147483391. Casting a member to uint gives the
        /// hex form back.
        /// </summary>
        RFPERR_CRYPTOLIB                =  (unchecked((int)0x80000100)) + 1,     // common error in crypto lib
        RFPERR_CBIOS                    =  (unchecked((int)0x80000100)) + 0,     // common error in cbios4
        /// <summary>
        /// 0x80000000 + 55 is -2147483593. Every RFPERR code and RFPFAIL is negative, and every
        /// other member is positive, so the sign alone separates them.
        /// </summary>
        RFPERR_PARAM_IS_ENCRYPTED       =  (unchecked((int)0x80000000)) + 55,
        RFPERR_PARAM_DOES_NOT_EXISTS    =  (unchecked((int)0x80000000)) + 54,
        RFPERR_CANNOT_OPEN_BOX          =  (unchecked((int)0x80000000)) + 53,
        RFPERR_UNCOMPATIBLE_STRUCT      =  (unchecked((int)0x80000000)) + 52,
        RFPERR_BAD_DATA                 =  (unchecked((int)0x80000000)) + 51,
        RFPERR_WRONG_KEY                =  (unchecked((int)0x80000000)) + 50,
        RFPERR_WRONG_SIGNATURE          =  (unchecked((int)0x80000000)) + 49,     // signature checked failed
        RFPERR_WRONG_PASS               =  (unchecked((int)0x80000000)) + 48,     // wrong admin or user pwd
        RFPERR_BOX_BAD_FORMAT           =  (unchecked((int)0x80000000)) + 36,
        RFPERR_INVALID_TRANS_MASK       =  (unchecked((int)0x80000000)) + 35,
        RFPERR_NO_TRANS_MASK            =  (unchecked((int)0x80000000)) + 34,
        RFPERR_TRANS_MASK_PRESENT       =  (unchecked((int)0x80000000)) + 33,
        RFPERR_NO_BOX                   =  (unchecked((int)0x80000000)) + 32,     // no Crpptobox available
        RFPERR_SMALL_BUF                =  (unchecked((int)0x80000000)) + 4,      // Small buf
        RFPERR_UNEXPECTED               =  (unchecked((int)0x80000000)) + 3,
        RFPERR_INVALID_ARG              =  (unchecked((int)0x80000000)) + 2,
        RFPERR_NOT_IMPL                 =  (unchecked((int)0x80000000)) + 1,
	    /// <summary>
	    /// As an int, 0x8FFFFFFF is -1879048193. That is above every RFPERR value, which lie
	    /// between 0x80000001 and 0x80000101.
	    /// </summary>
	    RFPFAIL							=  (unchecked((int)0x8FFFFFFF)),		// Unknown error in Cbios

		// teosbox error codes (from teosbox.h)
		TEOSERR_NOT_SUPPORTED			=	81,	// Operation isn't supported in this version
		TEOSERR_READ_ONLY				=	80,	// Data object has been written in read-only memory
		TEOSERR_REF_NO_BASE_FIELD		=	79,	// Data Object has reference to non-existent base field
		TEOSERR_FILE_ACCESS_ERROR		=	78,	// Error trying to access file
		TEOSERR_FILE_NOT_FOUND			=	77,	// File has not been found
		TEOSERR_CRC_ERROR				=	76,	// CRC is invalid
		TEOSERR_NO_USAGE_COUNTER		=	74,	// Data object does not have a usage counter
		TEOSERR_DO_NOT_FOUND			=	73,	// Data object has not been found
		/// <summary>
		/// This member is listed out of numeric order, between 73 and 72; only the assigned values
		/// matter.
		/// </summary>
		TEOSERR_ALREADY_EXISTS			=	75,	// Data object has already been created
		TEOSERR_NO_MEMORY				=	72,	// Available memory has been exhausted
		TEOSERR_NO_HANDLES				=	71,	// No more handles available
		TEOSERR_EXPIRED					=	70,	// Operation has expired
		TEOSERR_MODIFIED_DATE			=	69,	// Date modified
		TEOSERR_CORRUPTED_DATA			=	68,	// Structure of the data is corrupted
		TEOSERR_BUFFER_TOO_SHORT		=	67,	// Buffer is too small to receive all acquired data
		TEOSERR_WRONG_PARAMETER			=	66,	// One of the arguments is wrong
		TEOSERR_NOT_IMPLEMENTED			=	65,	// Operation is not implemeted in this version

		// cbios4net error codes (from cbios4.h)
        CBIOSERR_TOO_MANY_CONNECTIONS   =   101,    // Too many connections limit has been reached
        CBIOSERR_ALREADY_CONNECTED      =   100,    // Client has already connected to Cbios Server
        CBIOSERR_NOT_CONNECTED          =   99,     // Client has not connected to Cbios Server
        CBIOSERR_HANDSHAKE              =   98,     // Client has failed to perform the handshake with the server due to various reasons
        CBIOSERR_WRONG_SRV_PASSWD       =   97,     // Server password is incorrect
        CBIOSERR_CONN_REFUSED           =   96,     // CBIOS Server has refused the incoming connection
        /// <summary>
        /// This is 64, one below TEOSERR_NOT_IMPLEMENTED (65), so the two not-implemented codes
        /// have to be tested separately.
        /// </summary>
        CBIOSERR_NOT_IMPLEMENTED        =   64,     // Operation is not supported on this model of box
		CBIOSERR_INVALID_HANDLE			=	58,	// Invalid handle - usually this error may result from improper application reset
		CBIOSERR_NO_FREE_LICENCE		=	57,	// There are no licences left (total license amount is in the handle returned by CBIOS_OpenBox function)
		CBIOSERR_CRC_ERROR				=	56,	// CRC mismatch in internal Cbios code
		CBIOSERR_NO_SPACE				=	55,	// Insufficient memory available in RAM
		CBIOSERR_NOT_LICENCED			=	54,	// License not found, or open box license attribute not set
		CBIOSERR_NOT_INITIALIZED		=	53,	// Status log in ram has not been initialized
		CBIOSERR_WRONG_KEY				=	52,	// Endec (un)wrap error due to wrong client software doing open session
		CBIOSERR_WRONG_SIGNATURE		=	51,	// Invalid signature error - this error is currently being reported as CBIOSERR_WRONG_KEY
		CBIOSERR_LOCK_TIMEOUT			=	50,	// Timeout expired while trying to allocate resource such as file
		CBIOSERR_NOT_EXTENDED_MODE		=	49,	// DO is encrypted despite the box is logged in normal mode
		CBIOSERR_EXTENDED_MODE			=	48,	// DO is not encrypted despite the box is logged in extended mode
		CBIOSERR_BOX_NOT_LOGGED			=	47,	// The same connection as for open box is required
		CBIOSERR_BOX_ALREADY_LOGGED		=	46,	// The same connection is required
		CBIOSERR_APP_ALREADY_EXISTS		=	45,	// Overwriting application is not permitted
		CBIOSERR_NO_SPACE_IN_RAM3		=	44,	// Insufficient memory available in RAM3
		CBIOSERR_NO_SPACE_IN_RAM2		=	43,	// Insufficient memory available in RAM2
		CBIOSERR_NO_SPACE_IN_RAM1		=	42,	// Insufficient memory available in RAM1
		CBIOSERR_CORRUPTED_DATA			=	41,	// Some data has been detected to be corrupted in box
		CBIOSERR_BOX_NOT_FORMATTED		=	40,	// Box is not in formatted state
		CBIOSERR_OUT_OF_RANGE			=	39,	// Log box resource has been depleted
		CBIOSERR_BOX_NOT_SUPPORTED		=	38,	// Invalid status byte while opening box - new CBIOS library compiled along with old zero config library
		CBIOSERR_APP_NOT_FOUND			=	37,	// Application does not exist in box
		CBIOSERR_BOX_NOT_FOUND			=	36,	// There is no box in connection
		CBIOSERR_TOO_MANY_BOXES_OPEN	=	35,	// Physical USB limit has been exceeded
		CBIOSERR_BOX_ALREADY_OPENED		=	34,	// Box is already opened on different USB connection
		CBIOSERR_BOX_NOT_OPENED			=	33,	// Box has not been opened
        /// <summary>
        /// 0x1000+52 is 4148. This block spans 4112 (0x1000+16) to 4148, well above the plain CBIOS
        /// codes, which run from 1 to 101.
        /// </summary>
        CBIOSCBU2_ERR_CRYPTO_FAILED     =   (0x1000+52),    // submit internal crypto error

        CBIOSCBU2_ERR_KEY_NOTINITIALIZED=   (0x1000+51),    // try to use not initialized key / signature
        CBIOSCBU2_ERR_KEY_LOCKED        =   (0x1000+50),    // try to use locked key / signature
        CBIOSCBU2_ERR_RAM5_NOT_EXIST    =   (0x1000+49),    // try to use wrc for CBC encrypt / decrypt
        CBIOSCBU2_ERR_RAM4_NOT_EXIST    =   (0x1000+48),    // try to use wrc for RSA operation
        CBIOSCBU2_ERR_LOAD_FIRMWARE     =   (0x1000+32),    // cannot load CBIOS firmware
        CBIOSCBU2_ERR_CONFIG_LOCKED     =   (0x1000+16),    // cannot save userconfig file - configuration lock is set
        /// <summary>
        /// 0x200+2 is 514 and 0x200+1 is 513, which places them between the plain CBIOS codes and
        /// the 0x1000 block.
        /// </summary>
        CBIOSCBU2_ERR_NO_SPACE_IN_RAM5  =   (0x200+2),      // insufficient memory available in RAM5    
        CBIOSCBU2_ERR_NO_SPACE_IN_RAM4  =   (0x200+1),      // insufficient memory available in RAM4    

        CBIOSERR_NO_MEMORY              =   9,  // Available memory has been exhausted
        CBIOSERR_EXT_ERROR              =   8,  // Extended error output, see status code
        CBIOSERR_BOX_IS_LOCKED          =   7,  // Box is locked
        CBIOSERR_RAM3_NOT_EXIST         =   6,  // Crypto app has non secured memory at RAM3 but RAM3 not available
        CBIOSERR_RAM2_NOT_EXIST         =   5,  // Crypto app has memory at RAM2 but RAM2 not available
        CBIOSERR_RAM1_NOT_EXIST         =   4,  // Crypto app has memory at RAM1 but RAM1 not available
        CBIOSERR_WRONG_PARAM            =   3,  // Invalid value was given to the input parameter
        CBIOSERR_NOT_LOGGED             =   2,  // User is not logged in, log in
        /// <summary>
        /// This has the same value as RFPWARN_NO_SIGNATURE (1). ToString on 1 may give either name,
        /// and a switch cannot use both as case labels.
        /// </summary>
        CBIOSERR_NOT_FOUND              =   1,  // Some element has not been found (attributte, signature, etc)
	};

    /********************************************
     *                   Enums                  *
     ********************************************/

    /// <summary>
    /// Type of box notification
    /// </summary>
    public enum CBIOSBoxNotificationType
    {
        CBIOS_BoxAttached   = 0x1,
        CBIOS_BoxRemoved    = 0x2
    }

    /// <summary>
    /// The way of (un)wrapping AES key (see CBIOS manual, the RIJNDAEL secition for more details)
    /// </summary>
    public enum CBU2AESKeyMode
    {
        /// <summary>
        /// The values 1 to 3 are plain choices, not bits. 0 is not a member, yet it is what a
        /// default AesExDescriptor holds in mode.
        /// </summary>
        OFB         = 0x1,  // symmetric key encryption
        CBC_ENCRYPT = 0x2,  // asymmetric key encryption with public RSA key
        CBC_DECRYPT = 0x3   // asymmetric key decryption with oprivate RSA key
    }

    /// <summary>
    /// The way of (un)wrapping RSA key (see CBIOS manual, the CalcRSACRT section for more details)
    /// </summary>
    public enum CBU2RSAKeyMode
    {
        /// <summary>
        /// The key choice is in the low bits and padding is bit 0x10, so the two are combined with
        /// OR; for example, PRIV_KEY | RSAREF_PADDING is 0x12. Because MELDAVIA_PADDING is 0, a
        /// bare PUBL_KEY or PRIV_KEY already carries zero padding.
        /// </summary>
        PUBL_KEY        = 0x1,  // public key
        PRIV_KEY        = 0x2,  // private key
        RSAREF_PADDING  = 0x10, // standard encryption method 
        MELDAVIA_PADDING    = 0x0   // padding with zeros
    }

    /// <summary>
    /// Set access occupies the low nibble and use access the high nibble, so one of each is
    /// combined with |; for example, SET_ACCESS_UPW | USE_ACCESS_APW is 0x32. Both NEVER members
    /// are 0, and without [Flags] a combined value prints as a plain number.
    /// </summary>
    public enum CBU2KeyAccess
	{
		SET_ACCESS_NEVER 	        = 0x00,
		SET_ACCESS_ALWAYS 	        = 0x01,
		SET_ACCESS_UPW 		        = 0x02,
		SET_ACCESS_APW 		        = 0x03,
		SET_ACCESS_LOCK 	        = 0x04,
		USE_ACCESS_NEVER 	        = 0x00,   
		USE_ACCESS_ALWAYS 	        = 0x10,   
		USE_ACCESS_UPW 		        = 0x20,  
		USE_ACCESS_APW 		        = 0x30,   
		USE_ACCESS_LOCK 	        = 0x40,  
	}

    /// <summary>
    /// This is numbered differently from BoxLoginInfo (User 1 and Admin 0 here, UserLogin 1 and
    /// AdminLogin 2 there). Casting one type to the other therefore maps Admin to 0, which is no
    /// BoxLoginInfo member.
    /// </summary>
    public enum CryptoboxLoginType
    {
        User = 1,
        Admin = 0
    }

    /// <summary>
    /// Argument of CBIOS_Box_Login. Specifies which password to use.
    /// </summary>
    public enum BoxLoginInfo
    {
        /// <summary>
        /// Login in admin mode.
        /// </summary>
        AdminLogin  = 0x2,

        /// <summary>
        /// Login in user mode.
        /// </summary>
        UserLogin   = 0x1
    }

    /// <summary>
    /// The type of CryptoBox, 
    /// </summary>
    public enum BoxTypeInfo
    {
        CBU2        = 0x1,
        CBU         = 0x0,
        /// <summary>
        /// Because of -1 the underlying values are signed, and UNKNOWN stays distinct from CBU (0).
        /// </summary>
        UNKNOWN     = -1
    }

    /// <summary>
    /// The model of CryptoBox, 
    /// </summary>
    public enum BoxModelInfo
    {
        /// <summary>
        /// Model values are not contiguous (0x00 to 0x03, then 0x12, 0x13 and 0x20), so check
        /// membership with Enum.IsDefined rather than with a range.
        /// </summary>
        CT_MODEL_2048    = 0x20,    // Ralmedor 19" 2048

        CT_MODEL_XL      = 0x13,    // Ralmedor 19"

        CT_MODEL_XS      = 0x12,    // Ralmedor 5,25"

        CB_MODEL_XL      = 0x03,    // CryptoBox XL

        CB_MODEL_XS      = 0x02,    // CryptoBox XS

        CB_MODEL_VERSA   = 0x01,    // CryptoBox Versa

        CB_MODEL_LEGACY  = 0x00     // CryptoBox Legacy
    }
    
    /// <summary>
    /// Specifies what RAM to use
    /// </summary>
    public enum RAM
    {
        /// <summary>
        /// Each value equals the number in its name; 0 is not a member.
        /// </summary>
        RAM3 = 0x3,
        RAM2 = 0x2,
        RAM1 = 0x1
    }

    /// <summary>
    /// Binding state of CryptoBox
    /// </summary>
    public enum DOBindingStatus
    {
        /// <summary>
        /// CryptoBox is not bound to hardware
        /// </summary>
        Unbound     = 0,

        /// <summary>
        /// CryptoBox is already bound to hardware, but not activated
        /// </summary>
        Bound       = 1,

        /// <summary>
        /// CryptoBox is activated
        /// </summary>
        Activated   = 2
    }

	/********************************************
     *                Structures                *
     ********************************************/

    public enum SignatureHashType
    {
        MD5Hash     = 0x0
    }

    public enum SignatureTimestampType
    {
        None        = 0x0,
        Default     = 0x4
    }

    /// <summary>
    /// Signature data structure
    /// </summary>
    public struct SignatureData
    {
        /// <summary>
        /// A default SignatureData holds MD5Hash and None, because both are 0.
        /// </summary>
        public RsaExDescriptor keyA;
        public RsaExDescriptor keyB;
        public SignatureHashType hashType;
        public SignatureTimestampType timeStampSize;
    }

    public enum RsaExKeyLocation
    {
        /// <summary>
        /// Negative values name special key sources. rsaKeyCell is 0, so it is the location of a
        /// default RsaExDescriptor.
        /// </summary>
        clientPrivate       = -3,
        distributorPublic   = -2,
        absent              = -1,
        rsaKeyCell          = 0
    }

    /// <summary>
    /// RSA key descriptor. Descrives which key to use for encryption.
    /// </summary>
    public struct RsaExDescriptor
    {
        /// <summary>
        /// default(RsaExDescriptor) has keyIndex 0, location rsaKeyCell and mode 0, not absent, so
        /// set location explicitly when no cell key is meant.
        /// </summary>
        public uint keyIndex;
        public RsaExKeyLocation location;
        public CBU2RSAKeyMode mode;
        public uint updateDescr;
        public uint reserved;
    }

    public enum AesExKeyLocation
    {
        sessionAes  = -4,
        privateAes  = -3,
        fixedAes    = -2,
        absent      = -1,
        aesKeyCell  = 0
    }

    /// <summary>
    /// AES key descriptor. Descrives which key to use for encryption.
    /// </summary>
    public struct AesExDescriptor
    {
        /// <summary>
        /// default(AesExDescriptor) has location aesKeyCell and mode 0, and 0 is no CBU2AESKeyMode
        /// member, so fill in both before use.
        /// </summary>
        public uint keyIndex;
        public AesExKeyLocation location;
        public CBU2AESKeyMode mode;
        public uint updateDescr;
        public uint reserved;
    }


    public enum RSAKeyType
    {
        InternalRSA_DISTR_PUBL     = 0x1,
        InternalRSA_CLIENT_PRIV    = 0x2
    };


    /// <summary>
    /// Handler for box notifications
    /// </summary>
    public delegate void CBIOSNotifyEventHandler(CBIOSNotifyEventArgs e);

    /// <summary>
    /// License data extended structure
    /// </summary>
    public struct DONetLicenceExData
    {
        /// <summary>
        /// Two bytes and a UInt16 make 4 bytes with no gap between the fields.
        /// </summary>
        public byte bNetLic;
        public byte bRuleId;
        public UInt16 wReserved;
    }

    /********************************************
     *                Callbacks                 *
     ********************************************/
    delegate UInt32 StartDeleg(IntPtr arg);

    /********************************************
     *             Data Objects                 *
     ********************************************/
    public interface IDOIncrementable
    {
        /// <summary>
        /// Inc and Unlimited require a signature in every overload; Dec, Clear and Verify take at
        /// most a password.
        /// </summary>
        void Inc(byte[] signature);
        void Inc(byte[] signature, byte[] password);
        void Inc(byte[] signature, string password);
    }

    public interface IDODecrementable
    {
        void Dec();
        void Dec(byte[] password);
        void Dec(string password);
    }

    public interface IDOUnlimitable
    {
        void Unlimited(byte[] signature);
        void Unlimited(byte[] signature, byte[] password);
        void Unlimited(byte[] signature, string password);
    }

    public interface IDOClearable
    {
        void Clear();
        void Clear(byte[] password);
        void Clear(string password);
    }

    public interface IDOVerifiable
    {
        bool Verify();
        bool Verify(byte[] password);
        bool Verify(string password);
    }
}
