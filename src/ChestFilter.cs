namespace YggdrasilNetwork
{
    /// <summary>Qué cofres enlaza la red (ajuste "Cofres que se enlazan").</summary>
    public enum ChestFilter
    {
        ConPermiso,
        SoloPropios
    }
}
