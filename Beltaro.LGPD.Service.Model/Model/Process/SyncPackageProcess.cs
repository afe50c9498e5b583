namespace Beltaro.LGPD.Service.Model.Model.Process
{
    /// <summary>
    /// Conteúdo de um pacote de sincronização, como baixado e gravado em disco.
    /// </summary>
    public class SyncPackageProcess
    {
        public string nomeArquivo { get; set; }
        public Cliente[] Clientes { get; set; }
    }
}
