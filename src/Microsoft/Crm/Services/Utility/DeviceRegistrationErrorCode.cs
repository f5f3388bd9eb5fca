namespace Microsoft.Crm.Services.Utility
{
    /// <summary>
    /// Error codes from device registration. The numbers are fixed wire values and skip some
    /// integers, so they must not be renumbered.
    /// </summary>
    public enum DeviceRegistrationErrorCode
    {
        /// <summary>
        /// Unknown error code.
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// This error code is returned if RPC interface is disabled in LDAP repository for given user.
        /// </summary>
        InterfaceDisabled = 1,
        /// <summary>
        /// This error code is returned if request is improperly formatted.
        /// </summary>
        InvalidRequestFormat = 3,
        /// <summary>
        /// This error code is returned if request has unknown client version.
        /// </summary>
        UnknownClientVersion = 4,
        /// <summary>
        /// This error code is returned if password is empty.
        /// </summary>
        BlankPassword = 6,
        /// <summary>
        /// This error code is returned if device username or password is empty.
        /// </summary>
        MissingDeviceUserNameOrPassword = 7,
        /// <summary>
        /// This error code is returned if the syntax of device username is incorrect.
        /// </summary>
        InvalidParameterSyntax = 8,
        /// <summary>
        /// This error code is returned if the credentials contain illegal characters.
        /// </summary>
        InvalidCharactersInCredentials = 9,
        /// <summary>
        /// This error code is returned if there is an error internal to the service.
        /// </summary>
        InternalError = 11,
        /// <summary>
        /// This error code is returned if specified device username already exists in LDAP repository.
        /// </summary>
        DeviceAlreadyExists = 13
    }
}
