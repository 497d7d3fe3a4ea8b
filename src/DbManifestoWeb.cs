/*
 * Registers the Tabela_Manif_Consultas and Tabela_Manif_Notas definitions, in that order, when the
 * base updater calls OnAtualizar.
 */
namespace Garlavel
{
    public class DbManifestoWeb : DbAtualizador
    {
        public DbManifestoWeb(DbSql dbSql) : base(dbSql) { }

        protected override void OnAtualizar()
        {
            Add(new Tabela_Manif_Consultas());
            Add(new Tabela_Manif_Notas());
        }
    }
}
