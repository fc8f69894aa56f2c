namespace SonDurak
{
    /// <summary>PlayerController.Role değerleri; adları PlayerController.RoleNames'te.</summary>
    public enum RoleType : int
    {
        Driver = 0,      // Şoför
        Conductor = 1,   // Biletçi
        Lookout = 2,     // Gözcü
        Mechanic = 3,    // Tamirci
    }
}
