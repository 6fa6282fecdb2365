namespace RepMetier
{
    public enum TypeInsWrite
    {
        Normal = 0,
        InsertToUpdate = 1,
        Lien = 2,
        Manuel = 3,
        ForceNoInterne = 4,
        InsertOnly = 5,
    }
}
