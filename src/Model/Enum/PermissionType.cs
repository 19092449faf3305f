namespace solbeto.Model.Enum
{
    /// <summary>
    /// Permissions named as PermissionData's fields, so ToString() gives the field to check.
    /// </summary>
    public enum PermissionType
    {
        shop_open_cash_register_edit_access
    }
}
