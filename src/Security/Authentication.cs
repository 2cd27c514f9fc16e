/*
 * Declares the user roles and the kinds of access the application distinguishes.
 */
namespace SkolskaNaplata.Security;

public enum UserRole { Administrator, Finance, ReadOnly }

public enum Access { Read, Configure, Finance, Users }
