/*
 * Maps a class's own public instance properties onto a database table, and loads, saves and
 * deletes rows through DbSql. Subclasses declare columns as properties, with attributes marking
 * keys, lengths, complementary columns and columns that are not persisted. atualizaCampos reads
 * these once by reflection and caches the field list, the key property and the complementary
 * property. Loaders build SQL text, fill a DataTable and copy each column into the property of the
 * same name, turning DBNull into null. Gravar cuts strings to their declared length, builds a
 * DbSqlRow from the persisted properties, passes it to Update, and then reads the key and
 * complementary values back from that row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Garlavel
{
    public class DbTabelaDef
    {
        /// <summary>
        /// Cached field descriptions, filled on the first access to Campos or Infos; a non-empty
        /// list marks the cache as built.
        /// </summary>
        private List<DbCampo> fCampos = new List<DbCampo>();
        /// <summary>
        /// Properties found by atualizaCampos, in the same order as fCampos.
        /// </summary>
        private List<PropertyInfo> fInfos = new List<PropertyInfo>();

        /// <summary>
        /// Property carrying a simple or calculated key attribute; if several carry one, the last
        /// one scanned wins. Excluir and Gravar read it.
        /// </summary>
        private PropertyInfo fKeyInfo;
        /// <summary>
        /// Last property scanned that is marked complementary.
        /// </summary>
        private PropertyInfo fComplementarInfo;

        /// <summary>
        /// Table name used by the instance methods and by ToString; it defaults to the class name,
        /// e.g. Tabela_Manif_Notas. The static loaders use typeof(T).Name instead, so an override
        /// here does not reach them.
        /// </summary>
        public virtual string GetNome()
        {
            return GetType().Name;
        }

        public IEnumerable<DbCampo> Campos
        {
            get { atualizaCampos(); return fCampos; }
        }

        public IEnumerable<PropertyInfo> Infos
        {
            get { atualizaCampos(); return fInfos; }
        }

        /// <summary>
        /// Gravar copies this value into DbSqlRow.Single; it is false unless a subclass overrides
        /// it.
        /// </summary>
        public virtual bool Unico()
        {
            return false;
        }

        /// <summary>
        /// Case-sensitive lookup by property name; returns null when no field matches.
        /// </summary>
        public DbCampo this[string name]
        {
            get { return Campos.FirstOrDefault(f => f.Nome == name); }
        }

        #region Métodos Privado de Ajuda

        /// <summary>
        /// Only properties declared directly on the runtime type are read, so properties inherited
        /// from an intermediate subclass are not mapped. The early return makes the scan run once
        /// per instance, as long as at least one property exists.
        /// </summary>
        private void atualizaCampos()
        {
            if (fCampos.Count > 0)
            {
                return;
            }

            fInfos.AddRange(
              GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                       .Where(f => f.DeclaringType.Equals(this.GetType())));

            foreach (PropertyInfo p in fInfos)
            {
                bool _Autocontador = false;

                if (DbChaveSimplesAttribute.IsDefined(p) || DbChaveCalculadaAttribute.IsDefined(p))
                {
                    fKeyInfo = p;
                }

                if (DbComplementarAttribute.IsDefined(p))
                {
                    fComplementarInfo = p;
                }

                DbCampoChaves chave = DbCampoChaves.Nenhuma;

                // A simple key takes precedence over a calculated one when a property has both,
                // and only a simple key can be marked as auto-increment.
                if (DbChaveSimplesAttribute.IsDefined(p))
                {
                    DbChaveSimplesAttribute attr = p.GetCustomAttributes(typeof(DbChaveSimplesAttribute), true).FirstOrDefault() as DbChaveSimplesAttribute;
                    if (attr != null && attr.AutoIncrement)
                    {
                        _Autocontador = true;
                    }
                    chave = DbCampoChaves.Simples;
                }
                else if (DbChaveCalculadaAttribute.IsDefined(p))
                {
                    chave = DbCampoChaves.Calculada;
                }

                fCampos.Add(new DbCampo()
                {
                    Info = p,
                    Nome = p.Name,
                    Tipo = p.PropertyType,
                    Chave = chave,
                    Persistir = !DbNaoPersistirAttribute.IsDefined(p),
                    Tamanho = DbTamanhoAttribute.GetTamanho(p),
                    Autocontador = _Autocontador
                });
            }
        }

        /// <summary>
        /// Strings are wrapped in quotes with embedded quotes doubled, e.g. it's becomes 'it''s'.
        /// Other values go through Convert.ToString unquoted, e.g. 42 becomes 42.
        /// </summary>
        private static string formataValorChave(object valor)
        {
            string texto = valor as string;
            if (texto != null)
                return "'" + texto.Replace("'", "''") + "'";
            return Convert.ToString(valor);
        }
        #endregion

        #region Métodos de Ajuda
        public override string ToString()
        {
            return GetNome();
        }
        #endregion

        #region Métodos de Banco de Dados

        #region Carregar
        /// <summary>
        /// Loads the first row returned by SELECT TOP 1 into this instance. Returns false when Fill
        /// returns null or no rows. Values are assigned without conversion, so each column's CLR
        /// type must suit its property.
        /// </summary>
        public bool CarregaPrimeiro(DbSql dbSql)
        {
            bool retorno = false;
            string sql = string.Format("SELECT TOP 1 * FROM {0}", this.ToString());
            using (System.Data.DataTable tabela = dbSql.Fill(sql))
            {
                if (tabela != null && tabela.Rows.Count > 0)
                {
                    retorno = true;
                    foreach (PropertyInfo info in this.Infos)
                    {
                        if (tabela.Columns.Contains(info.Name))
                        {
                            object valor = tabela.Rows[0][info.Name];

                            if (valor == DBNull.Value)
                                valor = null;

                            info.SetValue(this, valor, null);
                        }
                    }
                }
            }
            return retorno;
        }

        /// <summary>
        /// Returns one new T per row of the whole table, ordered by sort when it is given, e.g.
        /// "NSU DESC" appends " ORDER BY NSU DESC". T needs a public parameterless constructor for
        /// Activator.CreateInstance, and an empty result gives an empty list.
        /// </summary>
        public static List<T> CarregarTodos<T>(DbSql dbSql, string sort = "") where T : DbTabelaDef
        {
            List<T> retorno = new List<T>();

            if (!string.IsNullOrEmpty(sort)) sort = " ORDER BY " + sort;

            string sql = string.Format("SELECT * FROM {0}{1}", typeof(T).Name, sort);
            using (System.Data.DataTable tabela = dbSql.Fill(sql))
            {
                if (tabela != null && tabela.Rows.Count > 0)
                {
                    foreach (System.Data.DataRow row in tabela.Rows)
                    {
                        // Each new instance builds its own field cache on its first Infos access.
                        T t = System.Activator.CreateInstance<T>();

                        foreach (PropertyInfo info in t.Infos)
                        {
                            if (tabela.Columns.Contains(info.Name))
                            {
                                object valor = row[info.Name];
                                if (valor == DBNull.Value)
                                    valor = null;

                                info.SetValue(t, valor, null);
                            }
                        }
                        retorno.Add(t);
                    }
                }
            }
            return retorno;
        }

        /// <summary>
        /// A null or empty where becomes 1 = 0, which matches no row, so the result is an empty
        /// list instead of the whole table.
        /// </summary>
        public static List<T> Carregar<T>(DbSql dbSql, string where) where T : DbTabelaDef
        {
            List<T> retorno = new List<T>();

            if (string.IsNullOrEmpty(where))
                where = "1 = 0";

            string sql = string.Format("SELECT * FROM {0} WHERE {1}", typeof(T).Name, where);

            using (System.Data.DataTable tabela = dbSql.Fill(sql))
            {
                if (tabela != null && tabela.Rows.Count > 0)
                {
                    foreach (System.Data.DataRow row in tabela.Rows)
                    {
                        T t = System.Activator.CreateInstance<T>();

                        foreach (PropertyInfo info in t.Infos)
                        {
                            if (tabela.Columns.Contains(info.Name))
                            {
                                object valor = row[info.Name];
                                if (valor == DBNull.Value)
                                    valor = null;

                                info.SetValue(t, valor, null);
                            }
                        }
                        retorno.Add(t);
                    }
                }
            }
            return retorno;
        }

        /// <summary>
        /// Runs caller-supplied SQL and maps its columns to T by name. Unlike the other loaders,
        /// non-null values pass through Convert.ChangeType to the property type, unwrapped from
        /// Nullable, e.g. a decimal 3 column becomes 3 in an int? property.
        /// </summary>
        public static List<T> CarregarSql<T>(DbSql dbSql, string sql) where T : DbTabelaDef
        {
            List<T> retorno = new List<T>();

            using (System.Data.DataTable tabela = dbSql.Fill(sql))
            {
                if (tabela != null && tabela.Rows.Count > 0)
                {
                    foreach (System.Data.DataRow row in tabela.Rows)
                    {
                        T t = System.Activator.CreateInstance<T>();

                        foreach (PropertyInfo info in t.Infos)
                        {
                            if (tabela.Columns.Contains(info.Name))
                            {
                                object valor = row[info.Name];
                                if (valor == DBNull.Value)
                                    valor = null;

                                if (valor == null)
                                {
                                    info.SetValue(t, valor, null);
                                }
                                else
                                {
                                    Type tipo = info.PropertyType;
                                    if (Nullable.GetUnderlyingType(tipo) != null)
                                        tipo = Nullable.GetUnderlyingType(tipo);

                                    info.SetValue(t, Convert.ChangeType(valor, tipo), null);
                                }
                            }
                        }
                        retorno.Add(t);
                    }
                }
            }
            return retorno;
        }
        #endregion

        #region Excluir Persistido
        /// <summary>
        /// Deletes the row whose key column equals the record's key value. Returns the exception
        /// thrown by ExecuteNonQuery, or null on success. The record must have a key property, and
        /// the statement is built before the try, so errors while building it are thrown rather
        /// than returned.
        /// </summary>
        public static Exception Excluir<T>(DbSql dbSql, T registro) where T : DbTabelaDef
        {
            Exception retorno = null;

            // Excluir is static, so the cache is built explicitly to make sure fKeyInfo is set
            // before it is read.
            registro.atualizaCampos();
            string sql = string.Format("DELETE FROM {0} WHERE {1} = {2}", registro.GetNome(), registro.fKeyInfo.Name, formataValorChave(registro.fKeyInfo.GetValue(registro, null)));

            try
            {
                dbSql.ExecuteNonQuery(sql);
            }
            catch (Exception e)
            {
                retorno = e;
            }

            return retorno;
        }
        #endregion

        #region Gravar Persistido
        /// <summary>
        /// Saves this instance through dbSql.Update, then refreshes the key and complementary
        /// properties from the row. The returned value never changes from true.
        /// </summary>
        public bool Gravar(DbSql dbSql)
        {
            bool retorno = true;
            // Cuts strings longer than their declared length, e.g. a 20-character NSU with Tamanho
            // 15 keeps its first 15 characters. Non-string fields and fields with Tamanho 0 are
            // left alone. Reading Campos here also fills fKeyInfo before it is used below.
            foreach (var c in Campos)
            {
                if (c.Tipo.Equals(typeof(string)) && c.Tamanho > 0)
                {
                    object valor = c.Info.GetValue(this, null);
                    if (valor != null && valor.ToString().Length > c.Tamanho)
                    {
                        c.Info.SetValue(this, valor.ToString().Substring(0, c.Tamanho), null);
                    }
                }
            }

            DbSqlRow row = new DbSqlRow(ToString());
            
            PropertyInfo p_complementar = null;

            // Attributes are read again for each property instead of being taken from fCampos, but
            // key kind and auto-increment follow the same rules as atualizaCampos.
            foreach (PropertyInfo info in this.Infos)
            {
                bool _Complementar = DbComplementarAttribute.IsDefined(info);
                bool _Autocontador = false;
                if (_Complementar)
                {
                    p_complementar = info;
                }

                DbCampoChaves chave = DbCampoChaves.Nenhuma;
                if (DbChaveSimplesAttribute.IsDefined(info))
                {
                    DbChaveSimplesAttribute attr = info.GetCustomAttributes(typeof(DbChaveSimplesAttribute), true).FirstOrDefault() as DbChaveSimplesAttribute;
                    if (attr != null)
                    {
                        _Autocontador = attr.AutoIncrement;
                    }
                    chave = DbCampoChaves.Simples;
                }
                else if (DbChaveCalculadaAttribute.IsDefined(info))
                {
                    chave = DbCampoChaves.Calculada;
                }

                // Properties marked DbNaoPersistir are left out of the row entirely.
                if (!DbNaoPersistirAttribute.IsDefined(info))
                {
                    DbSqlField f = new DbSqlField(info.Name, info.GetValue(this, null), info.PropertyType, _Complementar);
                    f.Chave = chave;
                    f.AutoIncrement = _Autocontador;
                    row.Add(f);
                }
            }

            row.Single = Unico();
            
            dbSql.Update(row, true);

            // After Update, the key value held in the row is copied back into the property,
            // converted to the underlying type when the property is Nullable, e.g. an int? key is
            // set from an int.
            if (fKeyInfo != null)
            {
                Type tipo = fKeyInfo.PropertyType;
                if (Nullable.GetUnderlyingType(tipo) != null)
                    tipo = Nullable.GetUnderlyingType(fKeyInfo.PropertyType);

                fKeyInfo.SetValue(this, Convert.ChangeType(row[fKeyInfo.Name].Value, tipo), null);
            }

            // The complementary property is refreshed the same way; when several properties are
            // marked, only the last one scanned is copied.
            if (p_complementar != null)
            {
                Type tipo = p_complementar.PropertyType;
                if (Nullable.GetUnderlyingType(tipo) != null)
                    tipo = Nullable.GetUnderlyingType(p_complementar.PropertyType);

                p_complementar.SetValue(this, Convert.ChangeType(row[p_complementar.Name].Value, tipo), null);
            }

            return retorno;
        }


        /// <summary>
        /// Instance form of the static Carregar: fills this object from the first row matching
        /// filtro and returns whether a row was found. Unlike the static version, filtro is
        /// inserted exactly as given, with no replacement when it is empty.
        /// </summary>
        public bool Carregar(DbSql dbSql, string filtro)
        {
            bool retorno = false;

            string sql = string.Format("SELECT TOP 1 * FROM {0} WHERE {1}", this.ToString(), filtro);
            using (System.Data.DataTable tabela = dbSql.Fill(sql))
            {
                if (tabela != null && tabela.Rows.Count > 0)
                {
                    foreach (PropertyInfo info in this.Infos)
                    {
                        if (tabela.Columns.Contains(info.Name))
                        {
                            object valor = tabela.Rows[0][info.Name];

                            if (valor == DBNull.Value)
                                valor = null;

                            info.SetValue(this, valor, null);
                        }
                    }
                    retorno = true;
                }
            }

            return retorno;
        }

        #endregion

        #endregion

        #region CampoDef
        /// <summary>
        /// Case-insensitive lookup of a field's declared length; returns 0 when no field matches,
        /// because FirstOrDefault over int yields 0.
        /// </summary>
        public int GetTamanho(string campo)
        {
            return Campos.Where(item => string.Compare(item.Nome, campo, true) == 0).Select(item => item.Tamanho).FirstOrDefault();
        }
        #endregion

        #region Executar SQL
        public SqlINSERTResult INSERT(DbSql dbSql)
        {
            SqlINSERTResult result = new SqlINSERTResult();
            result.Sucesso = false;

            return result;
        }

        public SqlUPDATEResult UPDATE(DbSql dbSql)
        {
            SqlUPDATEResult result = new SqlUPDATEResult();
            result.Sucesso = false;

            return result;
        }
        #endregion
    }
}
