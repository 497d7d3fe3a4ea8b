using System;
using System.Reflection;

namespace Garlavel
{
    /// <summary>
    /// Chave primária de um só campo; Nome é o nome da restrição.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DbChaveSimplesAttribute : Attribute
    {
        public DbChaveSimplesAttribute(string nome)
        {
            Nome = nome;
        }

        public string Nome { get; private set; }

        /// <summary>
        /// O banco gera o valor na inclusão.
        /// </summary>
        public bool AutoIncrement { get; set; }

        public static bool IsDefined(PropertyInfo p)
        {
            return Attribute.IsDefined(p, typeof(DbChaveSimplesAttribute));
        }
    }

    /// <summary>
    /// Chave cujo valor é calculado pelo programa.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DbChaveCalculadaAttribute : Attribute
    {
        public static bool IsDefined(PropertyInfo p)
        {
            return Attribute.IsDefined(p, typeof(DbChaveCalculadaAttribute));
        }
    }

    /// <summary>
    /// Campo complementar: após a gravação recebe o valor gravado.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DbComplementarAttribute : Attribute
    {
        public static bool IsDefined(PropertyInfo p)
        {
            return Attribute.IsDefined(p, typeof(DbComplementarAttribute));
        }
    }

    /// <summary>
    /// Propriedade que não é coluna da tabela.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DbNaoPersistirAttribute : Attribute
    {
        public static bool IsDefined(PropertyInfo p)
        {
            return Attribute.IsDefined(p, typeof(DbNaoPersistirAttribute));
        }
    }

    /// <summary>
    /// Tamanho máximo de um texto; sem tamanho, texto ilimitado.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DbTamanhoAttribute : Attribute
    {
        public DbTamanhoAttribute()
            : this(0)
        {
        }

        public DbTamanhoAttribute(int tamanho)
        {
            Tamanho = tamanho;
        }

        public int Tamanho { get; private set; }

        /// <summary>
        /// Tamanho declarado na propriedade; 0 quando ausente ou sem tamanho.
        /// </summary>
        public static int GetTamanho(PropertyInfo p)
        {
            DbTamanhoAttribute attr = (DbTamanhoAttribute)Attribute.GetCustomAttribute(p, typeof(DbTamanhoAttribute));
            return attr == null ? 0 : attr.Tamanho;
        }
    }
}
