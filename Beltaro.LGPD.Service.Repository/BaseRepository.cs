/*
 * Base class for the repositories, holding a settable connection string and one helper that quotes
 * values for SQL text literals.
 */
using System;


namespace Beltaro.LGPD.Service.Repository
{
   public class BaseRepository
    {
		string _connectionString;
		public string connectionString
		{
			get{
				return _connectionString;
			}
			set {
				_connectionString = value;
			}
		}

		protected static string EscapeSql(object value)
		{
			// Doubles each single quote, so O'Neil becomes O''Neil and stays inside its quotes; a
			// null value returns null.
			return value?.ToString()?.Replace("'", "''");
		}
	}
}
