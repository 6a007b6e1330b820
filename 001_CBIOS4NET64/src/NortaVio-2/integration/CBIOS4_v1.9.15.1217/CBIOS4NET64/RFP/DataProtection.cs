/*
 * Defines the numeric error codes for data protection and the encryption key types it accepts.
 * Every member has an explicit value, so reordering lines never changes a code.
 */
namespace DataProtection
{
    public enum DPErrorCode
    {
        DR_NO_MEMORY                        = 1,
        DR_FILTER_ALREADY_EXISTS            = 2,
        DR_FILTERS_TABLE_FULL               = 3,
        DR_NOT_USED_01                      = 4,
        DR_INVALID_FILTER_HANDLE            = 5,
        DR_FILTER_NOT_FOUND                 = 6,
        DR_FILTER_FOR_ANOTHER_PID           = 7,
        DR_MULTIPLY_FILTERS_FOUND           = 8,
        DR_FILT_FILE_NOT_FOUND              = 9,
        DR_FILT_FILEOBJ_NOT_FOUND           = 10,
        DR_WRONG_PROCESS                    = 11,
        DR_ACCESS_DENIED                    = 12,
        DR_WRONG_PARAMETERS                 = 13,
        DR_RECORD_ALREADY_EXISTS            = 14,
        DR_UNEXPECTED                       = 15,
        DR_NOT_LOADED                       = 16,
        DR_WRONG_INTERFACE_VERSION          = 17,
        DR_INTERNAL                         = 18,
        DR_ALREADY_LOADED                   = 19,
        DR_BUSY                             = 20,

        DR_PROCESS_NOT_FOUND                = 32,
        DR_PROCESS_TERMINATED               = 33,
        DR_WRONG_FILTER_CTL_PROCESS         = 34,
        DR_WRONG_FILTER_PROCESS             = 35,
        DR_WRONG_FILTER_BOTH_PROCESS        = 36,
        DR_FILE_NOT_FOUND                   = 37,
        DR_FILE_NOT_PURGED                  = 38,
        DR_FILTER_BUSY                      = 39,
        DR_WRONG_MEDIA                      = 40,
        DR_FILE_IS_IN_USE                   = 41,

        /// <summary>
        /// 0x30 is 48, which puts this code just past the 32–41 group, so it cannot collide with
        /// any value there.
        /// </summary>
        DR_TIMEOUT                          = 0x30,

        /// <summary>
        /// This group starts at 512 (0x200). Source order is not numeric order, since 513 is listed
        /// before 512.
        /// </summary>
        API_INTERNAL                        = 513,
        READ_SRC_FILE                       = 512,
        WRITE_DEST_FILE                     = 514,
        WRITE_SIGN_FILE                     = 515,
        READ_SIGN_FILE                      = 516,
        NOT_SIGNED_FILE                     = 517,
        NO_SUCH_ENCR_ALGORITHM              = 518,
        /// <summary>
        /// The 768 group starts at 0x300, one block above the 0x200 file and signature codes.
        /// </summary>
        FILTER_ALREADY_STARTED              = 768,
        UNACTIVE_FILTER_USE                 = 769,
        UNSUPPORTED_KEY                     = 770,
    }

    public enum DPEncryptionKeyType
    {
        /// <summary>
        /// Zero is the only member, so a default-initialized value of this type is
        /// RIJNDAEL_256_OFB.
        /// </summary>
        RIJNDAEL_256_OFB = 0
    }
}
