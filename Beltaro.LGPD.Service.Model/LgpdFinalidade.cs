/*
 * Holds one purpose row: integer ids for itself and its environment, a code, a description, a
 * string server id and an inactive flag.
 */
namespace Beltaro.LGPD.Service.Model
{
    /// <summary>
    /// Uma linha de LGPD_FINALIDADE.
    /// </summary>
    public class LgpdFinalidade
    {
        public int IdFinalidade { get; set; }
        public int IdAmbiente { get; set; }
        public string Codigo { get; set; }
        public string Descricao { get; set; }
        public string IdServer { get; set; }
        public bool Inativo { get; set; }
    }
}
