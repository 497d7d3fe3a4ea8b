/*
 * Runs SQL against one SQLite file through a single connection opened lazily on first use and kept
 * until Dispose. Every statement passes through criarComando, which opens the connection if needed
 * and rewrites a leading SELECT TOP n into LIMIT n, so SQL written in SQL Server style runs here.
 * Fill, ExecuteScalar and ExecuteNonQuery wrap the private helpers; Update adds an
 * insert-or-update keyed by rowid and can read back generated values. A static constructor
 * registers a len function so that SQL can also call it. After Dispose, a later call opens a fresh
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace Garlavel
{
    /// <summary>
    /// Acesso ao banco de dados: o arquivo SQLite de Config.DbArquivo, por Mono.Data.Sqlite.
    /// </summary>
    public class DbSql : IDisposable
    {
        /// <summary>
        /// E.g. "SELECT TOP 10 Nome FROM T ORDER BY Nome" becomes "SELECT Nome FROM T ORDER BY Nome
        /// LIMIT 10"; TOP must lead the statement, and Singleline lets the rest span lines.
        /// </summary>
        private static readonly Regex fSelectTop = new Regex(@"^\s*SELECT\s+TOP\s+(\d+)\s+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private SqliteConnection fConexao;

        /// <summary>
        /// Runs before any DbSql is used, so the function is in place before the first connection
        /// opens.
        /// </summary>
        static DbSql()
        {
            // Registered functions are bound to every connection opened afterwards.
            SqliteFunction.RegisterFunction(typeof(FuncaoLen));
        }

        /// <summary>
        /// Only copies the settings; no file is touched until the first command.
        /// </summary>
        public DbSql(Config config)
        {
            DbArquivo = config.DbArquivo;
            IdUnidadeAtual = config.UnidadeAtual;
        }

        public string DbArquivo { get; private set; }

        public int IdUnidadeAtual { get; private set; }

        public DataTable Fill(string sql)
        {
            return preencher(sql);
        }

        /// <summary>
        /// Como Fill, mas um erro do SQL dá Sucesso false em vez de exceção.
        /// </summary>
        public ItemResult<DataTable> FillResult(string sql, SqliteParameter[] parametros)
        {
            // Only SqliteException is turned into Sucesso false, with Dados left null; other
            // exceptions still propagate.
            ItemResult<DataTable> resultado = new ItemResult<DataTable>();
            try
            {
                resultado.Dados = preencher(sql, parametros);
                resultado.Sucesso = true;
            }
            catch (SqliteException)
            {
                resultado.Sucesso = false;
            }
            return resultado;
        }

        public object ExecuteScalar(string sql)
        {
            return escalar(sql);
        }

        public int ExecuteNonQuery(string sql)
        {
            return executar(sql);
        }

        /// <summary>
        /// Literal SQL do texto: entre aspas simples, aspas internas dobradas; null dá NULL.
        /// </summary>
        public string Con_Texto(string texto)
        {
            // E.g. O'Brien gives 'O''Brien'.
            if (texto == null)
            {
                return "NULL";
            }
            return "'" + texto.Replace("'", "''") + "'";
        }

        /// <summary>
        /// Campo de texto lido como número.
        /// </summary>
        public string Con_Val(string campo)
        {
            // E.g. "Codigo" gives CAST(Codigo AS INTEGER).
            return "CAST(" + campo + " AS INTEGER)";
        }

        /// <summary>
        /// Inclui a linha ou, se já existe uma com a mesma chave (ou qualquer uma, se row.Single),
        /// altera essa. Com recarregar, a chave e o campo complementar recebem os valores gravados.
        /// </summary>
        public void Update(DbSqlRow row, bool recarregar)
        {
            // The first field with any key role identifies the row; with none, only Single can
            // find an existing row.
            DbSqlField chave = row.Campos.FirstOrDefault(f => f.Chave != DbCampoChaves.Nenhuma);

            object rowid = null;
            // With no key value, e.g. a new autoincrement record, rowid stays null and the row is
            // inserted.
            if (row.Single)
            {
                rowid = escalar("SELECT rowid FROM " + row.Tabela + " LIMIT 1");
            }
            else if (chave != null && chave.Value != null)
            {
                rowid = escalar("SELECT rowid FROM " + row.Tabela + " WHERE " + chave.Nome + " = @chave", new SqliteParameter("@chave", chave.Value));
            }

            List<DbSqlField> campos;
            // ExecuteScalar gives null when no row matched, which selects the insert branch.
            if (rowid == null)
            {
                // Autoincrement fields are left out so SQLite assigns them. Parameters are
                // numbered by position, e.g. Nome and Valor give INSERT INTO T (Nome, Valor)
                // VALUES (@p0, @p1).
                campos = row.Campos.Where(f => !f.AutoIncrement).ToList();
                string sql = string.Format("INSERT INTO {0} ({1}) VALUES ({2})", row.Tabela,
                    string.Join(", ", campos.Select(f => f.Nome)),
                    string.Join(", ", campos.Select((f, i) => "@p" + i)));
                executar(sql, parametros(campos));

                // Read on the same connection, so it is the row just inserted; for an INTEGER key
                // it equals the key, which comes back as Int64.
                rowid = escalar("SELECT last_insert_rowid()");
                if (chave != null && chave.AutoIncrement)
                {
                    chave.Value = rowid;
                }
            }
            else
            {
                // The key identifies the row and is not rewritten.
                campos = row.Campos.Where(f => f != chave).ToList();
                // E.g. UPDATE T SET Nome = @p0, Valor = @p1 WHERE rowid = @rowid, with rowid from
                // the lookup above.
                string sql = string.Format("UPDATE {0} SET {1} WHERE rowid = @rowid", row.Tabela,
                    string.Join(", ", campos.Select((f, i) => f.Nome + " = @p" + i)));
                List<SqliteParameter> lista = parametros(campos).ToList();
                lista.Add(new SqliteParameter("@rowid", rowid));
                executar(sql, lista.ToArray());
            }

            if (recarregar)
            {
                // Reads the stored row so the key and complementary fields get the values SQLite
                // actually kept; DBNull becomes null.
                using (DataTable tabela = preencher("SELECT * FROM " + row.Tabela + " WHERE rowid = @rowid", new SqliteParameter("@rowid", rowid)))
                {
                    foreach (DbSqlField f in row.Campos.Where(f => f == chave || f.Complementar))
                    {
                        object valor = tabela.Rows[0][f.Nome];
                        f.Value = valor == DBNull.Value ? null : valor;
                    }
                }
            }
        }

        public void Dispose()
        {
            if (fConexao != null)
            {
                fConexao.Dispose();
                fConexao = null;
            }
        }

        private static SqliteParameter[] parametros(List<DbSqlField> campos)
        {
            // A null value becomes DBNull.Value so the parameter binds as SQL NULL.
            return campos.Select((f, i) => new SqliteParameter("@p" + i, f.Value ?? DBNull.Value)).ToArray();
        }

        private SqliteCommand criarComando(string sql, SqliteParameter[] parametros)
        {
            // Opened on first use; the file is created if missing.
            if (fConexao == null)
            {
                fConexao = new SqliteConnection("Data Source=" + DbArquivo);
                fConexao.Open();
            }

            SqliteCommand comando = fConexao.CreateCommand();
            // The TOP rewrite is applied to every statement, not only to Fill.
            comando.CommandText = fSelectTop.Replace(sql, "SELECT $2 LIMIT $1");
            if (parametros != null)
            {
                comando.Parameters.AddRange(parametros);
            }
            return comando;
        }

        private DataTable preencher(string sql, params SqliteParameter[] parametros)
        {
            using (SqliteCommand comando = criarComando(sql, parametros))
            using (SqliteDataAdapter adaptador = new SqliteDataAdapter(comando))
            {
                DataTable tabela = new DataTable();
                // The caller owns the returned table and disposes it.
                adaptador.Fill(tabela);
                return tabela;
            }
        }

        private object escalar(string sql, params SqliteParameter[] parametros)
        {
            using (SqliteCommand comando = criarComando(sql, parametros))
            {
                return comando.ExecuteScalar();
            }
        }

        private int executar(string sql, params SqliteParameter[] parametros)
        {
            using (SqliteCommand comando = criarComando(sql, parametros))
            {
                return comando.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// len(x) do SQL Server: tamanho do texto sem os espaços finais; NULL dá NULL.
        /// </summary>
        [SqliteFunction(Name = "len", Arguments = 1, FuncType = FunctionType.Scalar)]
        private class FuncaoLen : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                // A NULL argument returns NULL, as in SQL Server.
                if (args[0] == null || args[0] == DBNull.Value)
                {
                    return DBNull.Value;
                }
                // Only trailing spaces are dropped: "ab  " gives 2, "  ab" gives 4; a number is
                // measured as text, so 123 gives 3.
                return Convert.ToString(args[0]).TrimEnd(' ').Length;
            }
        }
    }
}
