/*
 * Brings an SQLite database up to the schema a subclass declares, without ever dropping or
 * changing existing columns. A subclass overrides OnAtualizar and calls Add for each table
 * definition; Atualizar rebuilds that list and then asks SQLite which columns each table has. A
 * table with no columns is created whole, with an optional primary key constraint, and an existing
 * table only gets ADD COLUMN for its missing persisted fields. Column types come from tipoColuna.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Garlavel
{
    /// <summary>
    /// Atualiza o esquema do banco: cria as tabelas que faltam e inclui as colunas que faltam,
    /// a partir das DbTabelaDef que OnAtualizar adiciona.
    /// </summary>
    public class DbAtualizador
    {
        private DbSql fDbSql;
        private List<DbTabelaDef> fTabelas = new List<DbTabelaDef>();

        public DbAtualizador(DbSql dbSql)
        {
            fDbSql = dbSql;
        }

        protected void Add(DbTabelaDef tabela)
        {
            fTabelas.Add(tabela);
        }

        protected virtual void OnAtualizar()
        {
        }

        public void Atualizar()
        {
            // Cleared first so calling Atualizar again does not process each table twice.
            fTabelas.Clear();
            OnAtualizar();

            foreach (DbTabelaDef tabela in fTabelas)
            {
                List<DbCampo> campos = tabela.Campos.Where(c => c.Persistir).ToList();

                List<string> existentes;
                // Returns one row per column and no rows when the table does not exist, which is
                // how a missing table is detected.
                using (DataTable info = fDbSql.Fill("PRAGMA table_info(" + tabela.GetNome() + ")"))
                {
                    existentes = info.Rows.Cast<DataRow>().Select(r => Convert.ToString(r["name"])).ToList();
                }

                if (existentes.Count == 0)
                {
                    List<string> definicoes = campos.Select(c => c.Nome + " " + tipoColuna(c)).ToList();

                    // Only the first field marked Simples becomes the primary key; Calculada keys
                    // get no constraint. E.g. CREATE TABLE T (Id INTEGER, Nome VARCHAR(60),
                    // CONSTRAINT PK_T PRIMARY KEY (Id)).
                    DbCampo chave = campos.FirstOrDefault(c => c.Chave == DbCampoChaves.Simples);
                    if (chave != null)
                    {
                        DbChaveSimplesAttribute attr = (DbChaveSimplesAttribute)Attribute.GetCustomAttribute(chave.Info, typeof(DbChaveSimplesAttribute));
                        definicoes.Add("CONSTRAINT " + attr.Nome + " PRIMARY KEY (" + chave.Nome + ")");
                    }

                    fDbSql.ExecuteNonQuery("CREATE TABLE " + tabela.GetNome() + " (" + string.Join(", ", definicoes) + ")");
                }
                else
                {
                    // Names compare ignoring case, so a column "nome" already satisfies a field
                    // "Nome".
                    foreach (DbCampo c in campos.Where(c => !existentes.Contains(c.Nome, StringComparer.OrdinalIgnoreCase)))
                    {
                        fDbSql.ExecuteNonQuery("ALTER TABLE " + tabela.GetNome() + " ADD COLUMN " + c.Nome + " " + tipoColuna(c));
                    }
                }
            }
        }

        // Declared types chosen so Mono.Data.Sqlite reads values back in the property's type:
        // INT -> Int32, INTEGER -> Int64, DECIMAL -> Decimal, VARCHAR/TEXT -> String.
        private static string tipoColuna(DbCampo campo)
        {
            // Only an INTEGER primary key autoincrements (rowid alias); it reads back as Int64.
            if (campo.Autocontador)
            {
                return "INTEGER";
            }

            // A nullable type maps like its base, e.g. int? gives INT.
            Type tipo = Nullable.GetUnderlyingType(campo.Tipo) ?? campo.Tipo;

            if (tipo == typeof(string))
            {
                // Tamanho 60 gives VARCHAR(60); 0 gives TEXT.
                return campo.Tamanho > 0 ? "VARCHAR(" + campo.Tamanho + ")" : "TEXT";
            }
            if (tipo == typeof(int))
            {
                return "INT";
            }
            if (tipo == typeof(long))
            {
                return "INTEGER";
            }
            if (tipo == typeof(decimal))
            {
                return "DECIMAL";
            }

            // Any other type, e.g. DateTime or bool, stops Atualizar here; statements already run
            // for earlier tables stay applied.
            throw new NotSupportedException("Tipo sem coluna definida: " + tipo.Name);
        }
    }
}
