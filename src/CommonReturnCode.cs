namespace RentaTro
{
    /// <summary>
    /// Return codes of the library's common (non smart card) operations. SUCCESS is the default
    /// value; CommonException names every value up to 57.
    /// </summary>
    internal enum CommonReturnCode
    {
        SUCCESS = 0,
        RETURN_CODE_NOT_SET = 1,
        UNSUPPORTED = 2,
        INTERNAL_ERR = 3,
        EXCEPTION = 4,
        INVALID_ARG = 5,
        NOT_FOUND = 6
    }
}
