namespace Beltaro.LGPD.Service.Model.Model.Process
{
    /// <summary>
    /// Uma coluna de CLIENTES_VAREJO a atualizar e o seu novo valor.
    /// </summary>
    public class UpdateClientesVarejo
    {
        public UpdateClientesVarejo(string columnUpdate, object newValue)
        {
            this.columnUpdate = columnUpdate;
            this.newValue = newValue;
        }

        public string columnUpdate { get; set; }
        public object newValue { get; set; }
    }
}
