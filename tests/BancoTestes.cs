using System.Collections.Generic;
using System.Data;
using System.Linq;
using Xunit;

namespace Garlavel.Testes
{
    /// <summary>
    /// Schema update, recording the event and table persistence.
    /// </summary>
    [Collection("Ambiente")]
    public class BancoTestes
    {
        private readonly Ambiente fAmbiente;

        public BancoTestes(Ambiente ambiente)
        {
            fAmbiente = ambiente;
        }

        private static List<string> colunas(DbSql db, string tabela)
        {
            return db.Fill("PRAGMA table_info(" + tabela + ")").Rows.Cast<DataRow>().Select(linha => (string)linha["name"]).ToList();
        }

        [Fact]
        public void ExecutarCriaAsTabelasEUmaSegundaVezNadaMuda()
        {
            Manifesto manifesto = fAmbiente.NovoManifesto();
            manifesto.Executar("LicCNPJ:=" + Ambiente.CNPJ);

            using (DbSql db = new DbSql(manifesto.Config))
            {
                foreach (DbTabelaDef tabela in new DbTabelaDef[] { new Tabela_Manif_Consultas(), new Tabela_Manif_Notas() })
                {
                    // Assert.Equal on two sequences also compares order, so the columns must be
                    // declared in the same order as Campos, not just be the same set.
                    Assert.Equal(tabela.Campos.Select(campo => campo.Nome), colunas(db, tabela.GetNome()));
                }
                // SQLite raises schema_version on every CREATE or ALTER. Equal values before and
                // after the second Executar therefore mean that run changed nothing in the schema.
                object versao = db.ExecuteScalar("PRAGMA schema_version");

                manifesto.Executar("LicCNPJ:=" + Ambiente.CNPJ);

                Assert.Equal(versao, db.ExecuteScalar("PRAGMA schema_version"));
            }
        }

        [Fact]
        public void ExecutarAcrescentaAsColunasQueFaltam()
        {
            Manifesto manifesto = fAmbiente.NovoManifesto();
            using (DbSql db = new DbSql(manifesto.Config))
            {
                // The table is made by hand with only two of its columns and one row, to stand for
                // a database from before the other columns existed.
                db.ExecuteNonQuery("CREATE TABLE Tabela_Manif_Notas (NSU VARCHAR(15), chNFe VARCHAR(44))");
                db.ExecuteNonQuery("INSERT INTO Tabela_Manif_Notas (NSU, chNFe) VALUES ('1', 'antiga')");

                // Even an empty command runs the schema update.
                manifesto.Executar("");

                // The count now matches Campos, so the missing columns were added, and the old row
                // survives with its chNFe.
                Assert.Equal(new Tabela_Manif_Notas().Campos.Count(), colunas(db, "Tabela_Manif_Notas").Count);
                Assert.Equal("antiga", DbTabelaDef.CarregarTodos<Tabela_Manif_Notas>(db).Single().chNFe);
            }
        }

        [Fact]
        public void GravarUmaLinhaPorChaveEEventoComONSUSeguinte()
        {
            Manifesto manifesto = fAmbiente.NovoManifesto();
            // The CNPJ goes in with punctuation, yet the rows below hold the bare digits
            // 11222333000181.
            manifesto.Executar("LicCNPJ:=11.222.333/0001-81");
            using (DbSql db = new DbSql(manifesto.Config))
            {
                // An NSU of more than six characters does not count toward the next number.
                new Tabela_Manif_Notas() { NSU = "000000000000041", tpEvento = "0" }.Gravar(db);

                // Event 1 twice and event 3 once should give two rows, one per key and event.
                // Their NSUs are 1 and 2, because the 15-character NSU 000000000000041 does not
                // make the next one 42.
                manifesto.Gravar(Ambiente.ChaveNFe, 1);
                manifesto.Gravar(Ambiente.ChaveNFe, 1);
                manifesto.Gravar(Ambiente.ChaveNFe, 3);

                List<Tabela_Manif_Notas> notas = DbTabelaDef.Carregar<Tabela_Manif_Notas>(db, "chNFe = " + db.Con_Texto(Ambiente.ChaveNFe));
                Assert.Equal(new[] { "1", "2" }, notas.Select(nota => nota.NSU));
                // Event 1 is stored as 210210 and event 3 as 210240, each with its own
                // description.
                Assert.Equal(new[] { "210210", "210240" }, notas.Select(nota => nota.tpEvento));
                Assert.Equal(new[] { "Ciencia da Operacao", "Operacao nao Realizada" }, notas.Select(nota => nota.descEvento));
                Assert.All(notas, nota =>
                {
                    Assert.Equal(Ambiente.CNPJ, nota.CNPJ);
                    Assert.Equal("[PROCEV]", nota.TipoNota);
                    Assert.Equal(1, nota.cSitNFe);
                    // The 7 is the UnidadeAtual that Ambiente puts in the application settings.
                    Assert.Equal(7, nota.Unidade_Negocio);
                });
            }
        }

        [Fact]
        public void TabelaGravaCarregaAlteraEExclui()
        {
            Manifesto manifesto = fAmbiente.NovoManifesto();
            manifesto.Executar("");
            using (DbSql db = new DbSql(manifesto.Config))
            {
                // xNome is 70 characters here, 10 more than its size of 60.
                Tabela_Manif_Notas nota = new Tabela_Manif_Notas() { NSU = "10", xNome = new string('x', 70), tpNF = 1, vNF = 1234.56m, Unidade_Negocio = 7 };
                nota.Gravar(db);
                // The apostrophe checks that text values are quoted correctly on the way into SQL
                // and back.
                new Tabela_Manif_Notas() { NSU = "11", xNome = "O'Brien" }.Gravar(db);

                // Text longer than its DbTamanho is cut before it is stored.
                Assert.Equal(60, nota.xNome.Length);
                // GetTamanho finds the field when given the name in upper case.
                Assert.Equal(60, nota.GetTamanho("XNOME"));
                Assert.Equal(60, new Tabela_Manif_Notas()["xNome"].Tamanho);

                Tabela_Manif_Notas lida = new Tabela_Manif_Notas();
                // Carregar fills the object from the row that matches the condition and returns
                // true.
                Assert.True(lida.Carregar(db, "NSU = '10'"));
                Assert.Equal(nota.xNome, lida.xNome);
                Assert.Equal(1, lida.tpNF);
                Assert.Equal(1234.56m, lida.vNF);
                // cSitNFe was never set and stays null after the round trip.
                Assert.Null(lida.cSitNFe);
                Assert.Equal(7, lida.Unidade_Negocio);

                lida.vNF = 10m;
                // Gravar on a loaded object updates its row instead of adding one. Ordered by NSU
                // there are still two rows: 10 with vNF 10 and 11 with no vNF.
                lida.Gravar(db);
                Assert.Equal(new decimal?[] { 10m, null }, DbTabelaDef.CarregarTodos<Tabela_Manif_Notas>(db, "NSU").Select(item => item.vNF));

                Assert.Equal("O'Brien", DbTabelaDef.Carregar<Tabela_Manif_Notas>(db, "NSU = '11'").Single().xNome);
                // An empty condition gives no rows, unlike CarregarTodos, which gives every row.
                Assert.Empty(DbTabelaDef.Carregar<Tabela_Manif_Notas>(db, ""));
                // CarregarSql maps the columns of any SELECT onto fields by name, so the literal
                // 11 lands in tpNF.
                Assert.Equal(11, DbTabelaDef.CarregarSql<Tabela_Manif_Notas>(db, "SELECT NSU, 11 AS tpNF FROM Tabela_Manif_Notas WHERE NSU = '11'").Single().tpNF);

                // Excluir is given an object with only NSU set, removes row 10, and returns null.
                Assert.Null(DbTabelaDef.Excluir(db, new Tabela_Manif_Notas() { NSU = "10" }));
                Tabela_Manif_Notas primeira = new Tabela_Manif_Notas();
                // CarregaPrimeiro loads the first row that is left, which is now NSU 11.
                Assert.True(primeira.CarregaPrimeiro(db));
                Assert.Equal("11", primeira.NSU);
                Assert.Single(DbTabelaDef.CarregarTodos<Tabela_Manif_Notas>(db));
            }
        }

        [Fact]
        public void GravarDeixaAChaveAutomaticaAoBancoEAMantemNaAlteracao()
        {
            Manifesto manifesto = fAmbiente.NovoManifesto();
            manifesto.Executar("");
            using (DbSql db = new DbSql(manifesto.Config))
            {
                // ID is not set on either object. The database assigns 1 and then 2 and writes
                // them back to the objects.
                Tabela_Manif_Consultas primeira = new Tabela_Manif_Consultas() { CNPJ = Ambiente.CNPJ, ultNSU = "5" };
                primeira.Gravar(db);
                Tabela_Manif_Consultas segunda = new Tabela_Manif_Consultas() { CNPJ = Ambiente.CNPJ };
                segunda.Gravar(db);
                primeira.ultNSU = "6";
                // The third Gravar carries the ID from the first insert, so it updates row 1 to
                // ultNSU 6 instead of inserting a third row.
                primeira.Gravar(db);

                Assert.Equal(new long[] { 1, 2 }, new[] { primeira.ID, segunda.ID });
                Assert.Equal(new[] { "6", null }, DbTabelaDef.CarregarTodos<Tabela_Manif_Consultas>(db, "ID").Select(item => item.ultNSU));
            }
        }
    }
}
