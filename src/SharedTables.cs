/*
 * Holds two static Hashtable fields shared across the process; both start null.
 */
using System.Collections;

internal class SharedTables
{
    internal static Hashtable PrimaryTable;
    internal static Hashtable SecondaryTable;
}
