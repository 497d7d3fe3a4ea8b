using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Garlavel
{
    /// <summary>
    /// Papel de um campo na chave da tabela.
    /// </summary>
    public enum DbCampoChaves
    {
        Nenhuma,
        Simples,
        Calculada
    }

    /// <summary>
    /// Definição de um campo de uma DbTabelaDef, lida das propriedades e atributos.
    /// </summary>
    public class DbCampo
    {
        public PropertyInfo Info { get; set; }

        public string Nome { get; set; }

        public Type Tipo { get; set; }

        public DbCampoChaves Chave { get; set; }

        public bool Persistir { get; set; }

        public int Tamanho { get; set; }

        public bool Autocontador { get; set; }
    }

    /// <summary>
    /// Linha a gravar com DbSql.Update: a tabela e seus campos.
    /// </summary>
    public class DbSqlRow
    {
        private List<DbSqlField> fCampos = new List<DbSqlField>();

        public DbSqlRow(string tabela)
        {
            Tabela = tabela;
        }

        public string Tabela { get; private set; }

        /// <summary>
        /// A tabela tem uma só linha: grava sobre ela, qualquer que seja a chave.
        /// </summary>
        public bool Single { get; set; }

        public IEnumerable<DbSqlField> Campos
        {
            get { return fCampos; }
        }

        public DbSqlField this[string nome]
        {
            get { return fCampos.FirstOrDefault(f => f.Nome == nome); }
        }

        public void Add(DbSqlField campo)
        {
            fCampos.Add(campo);
        }
    }

    /// <summary>
    /// Campo de uma DbSqlRow: nome, valor e papel na chave.
    /// </summary>
    public class DbSqlField
    {
        public DbSqlField(string nome, object valor, Type tipo, bool complementar)
        {
            Nome = nome;
            Value = valor;
            Tipo = tipo;
            Complementar = complementar;
        }

        public string Nome { get; private set; }

        public object Value { get; set; }

        public Type Tipo { get; private set; }

        public bool Complementar { get; private set; }

        public DbCampoChaves Chave { get; set; }

        public bool AutoIncrement { get; set; }
    }

    /// <summary>
    /// Resultado de uma operação: se teve sucesso e os dados obtidos.
    /// </summary>
    public class ItemResult<T> : IDisposable
    {
        public bool Sucesso { get; set; }

        public T Dados { get; set; }

        public void Dispose()
        {
            (Dados as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// Resultado de DbTabelaDef.INSERT.
    /// </summary>
    public class SqlINSERTResult
    {
        public bool Sucesso { get; set; }
    }

    /// <summary>
    /// Resultado de DbTabelaDef.UPDATE.
    /// </summary>
    public class SqlUPDATEResult
    {
        public bool Sucesso { get; set; }
    }
}
