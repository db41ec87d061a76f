/// <summary>Rolle bei der Registrierung, in der Reihenfolge der Dropdown-Optionen (LocalizeDropdownOptions).</summary>
public enum RoleType
{
    Facilitator = 0,
    Coach = 1
}
