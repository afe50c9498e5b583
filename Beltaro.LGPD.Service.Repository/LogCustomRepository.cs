/*
 * Writes log entries both to the LGPD_LOG table and to a daily text file next to the repository
 * assembly. Creating the object with arguments performs the logging: the description gets the
 * assembly's file version as a prefix, and the row is inserted with a new GUID and the server
 * time. The file line is written whether or not the insert worked, and a database failure adds an
 * extra file line describing it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Beltaro.LGPD.Service.DataAccess;

namespace Beltaro.LGPD.Service.Repository
{
    public class LogCustomRepository: BaseRepository
    {
        public LogCustomRepository()
        {
        }

        /// <summary>
        /// Callers use new LogCustomRepository(...) as a statement; the write happens during
        /// construction and the object is not kept.
        /// </summary>
        public LogCustomRepository(int lxCodOcorrencia, string descricao, string complemento, string codigoFilial = "0")
        {
            var versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            descricao = "Versão: " + versionInfo.FileVersion + " - " + descricao;
           
            SqlUtil sqlUtil = new SqlUtil();
            try
            {
                sqlUtil.ExecuteNonQueryCmd("insert into LGPD_LOG(ID_LOG,LX_COD_OCORRENCIA,DATA_HORA,DESCRICAO,COMPLEMENTO,CODIGO_FILIAL) " +
                                           $"values (NEWID(),'{lxCodOcorrencia}',getdate(),'{EscapeSql(descricao)}','{EscapeSql(complemento)}','{EscapeSql(codigoFilial)}')");
            }
            catch (Exception e)
            {
                // On a failed insert the file gets two lines: this error, and then the entry
                // itself from the finally block.
                WriteLog("Erro ao gravar log na base, Message: " + e.Message + " - InnerException: " + e.InnerException);
            }
            finally
            {
                WriteLog(" LxCodOcorrência: " + lxCodOcorrencia + " Descrição:  " + descricao + " Complemento: " + complemento + " CodigoFilial: " + codigoFilial);
            }
        }

        public void WriteLog(string log)
        {
            try
            {
                // The directory is found by cutting the DLL's file name out of its full path, so
                // it depends on that exact file name.
                var directory = Assembly.GetExecutingAssembly().Location.Replace("Beltaro.LGPD.Service.Repository.dll", "");
                // Gives one file per day; the "yyy" pattern prints at least three year digits,
                // which shows a four-digit year in full.
                var dateFormat = $"{DateTime.Now:dd-MM-yyy}";
                var path = directory + "BeltaroLGPDService - " + dateFormat + ".txt";
                var timestamp = $"{DateTime.Now:dd/MM/yyy HH:mm:ss.fff}, {DateTime.Now.Millisecond}";
                // Every error while writing the file is swallowed, so logging never throws to its
                // caller.
                File.AppendAllText(path, timestamp + "  -->  " + log + "\r\n\r\n");
            }
            catch (Exception e)
            {
            }

        }
    }
}
