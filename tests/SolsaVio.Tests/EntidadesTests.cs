/*
 * Feeds CLI, LCE and CNT rows through the client, supplier, delivery-address and contact entry
 * points, then reads the saved ERP records back to check each field. Each call gets the row, the
 * seller row drVendedor and the version string. Its returned message is shown when an assertion
 * fails. The tests pin down these rules: the P. and F. prefixes are stripped from codes, delivery
 * addresses are keyed by five characters, edits keep the fields a row leaves out, and a bad price
 * line leaves no client behind.
 */
using System;
using System.Linq;
using BasBE100;
using CrmBE100;
using StdBE100;
using Xunit;

namespace SolsaVio.Tests
{
    public class EntidadesTests : Ambiente
    {
        /// <summary>A CLI row of type sTipo with the columns pCliente and pFornecedor parse, plus those given.</summary>
        private static System.Data.DataRow Cli(string sTipo, string sCodigo, params string[] campos)
        {
            // Columns in campos come after the four defaults, and the tests expect the later ones
            // to win. In the first test, CLIPRC=3 and CLITDC=5 give price line "2" and discount 5
            // rather than the defaults.
            return Linha("CLI", new[] { "CLITIP=" + sTipo, "CLICOD=" + sCodigo, "CLIPRC=1", "CLITDC=0" }.Concat(campos).ToArray());
        }

        /// <summary>
        /// A type-C row fills the client. CLIACL field 10 gives the seller and field 12 gives the
        /// web address.
        /// </summary>
        [Fact]
        public void pCliente_CriaOClienteComOsSeusCampos()
        {
            Assert.True(cPrimavera.pCliente(Cli("C", "C1", "CLINOM=Fiscal Lda", "CLINM2=Comercial", "CLIMOR=Rua 1", "CLILOC=Porto", "CLICPT=4000-001",
                "CLITEL=220000001", "CLIFAX=220000002", "CLITLM=910000003", "CLINCT=500100200", "CLICVD=30D", "CLIPAI=PT", "CLIPRC=3", "CLITDC=5",
                "CLIZON=NORTE", "CLIOBS=Bom pagador", "CLIACL=" + Acl("", "", "", "", "", "", "", "", "", "V1", "", "www.c1.pt")), drVendedor, null, sVersao, out string sMsg), sMsg);

            BasBECliente cliente = Erp.Base.Clientes.Edita("C1");
            // CLILOC fills both locality fields.
            Assert.Equal(("Comercial", "Fiscal Lda", "Rua 1", "Porto", "Porto", "4000-001"), (cliente.Nome, cliente.NomeFiscal, cliente.Morada, cliente.Localidade, cliente.LocalidadeCodigoPostal, cliente.CodigoPostal));
            // EUR is not in the row; it is the currency the new client is expected to get.
            Assert.Equal(("220000001", "220000002", "910000003", "500100200", "30D", "PT", "EUR"), (cliente.Telefone, cliente.Fax, cliente.Telefone2, cliente.NumContribuinte, cliente.CondPag, cliente.Pais, cliente.Moeda));
            Assert.Equal(("2", 5d, "NORTE", "Bom pagador", "www.c1.pt", "V1"), (cliente.LinhaPrecos, cliente.Desconto, cliente.Zona, cliente.Observacoes, cliente.EnderecoWeb, cliente.Vendedor));
            // CLIACL carries no creation flag here, so the creation date is the day of the run and
            // only its date part is compared.
            Assert.Equal(DateTime.Today, cliente.DataCriacao.Date);
        }

        /// <summary>
        /// A type-P row creates a CRM external entity under the code after "P.". It is expected to
        /// be an active potential client with market type "0", and no base client is created.
        /// </summary>
        [Fact]
        public void pCliente_TipoPCriaOPotencialClienteSemOPrefixo()
        {
            Erp.Base.Paises.Actualiza(new BasBEPais { Pais = "PRT", IntrastatPais = "PT" });
            Assert.True(cPrimavera.pCliente(Cli("P", "P.123", "CLINOM=Prospecto", "CLIPAI=PRT", "CLIEML=p@x.pt", "CLIACL=" + Acl("", "", "", "", "", "", "", "", "", "V1")), drVendedor, null, sVersao, out string sMsg), sMsg);

            CrmBEEntidadeExterna prospecto = Erp.CRM.EntidadesExternas.Edita("123");
            Assert.Equal(("Prospecto", "p@x.pt", "V1", "0", true, true), (prospecto.Nome, prospecto.Email, prospecto.Vendedor, prospecto.TipoMercado, prospecto.PotencialCliente, prospecto.Activo));
            Assert.False(Erp.Base.Clientes.Existe("P.123"));
        }

        /// <summary>
        /// A type-F row creates supplier "77" from "F.77", and CLITDC=2 becomes its discount.
        /// </summary>
        [Fact]
        public void pFornecedor_CriaOFornecedorSemOPrefixo()
        {
            Assert.True(cPrimavera.pFornecedor(Cli("F", "F.77", "CLINOM=Fornecedor SA", "CLINCT=500300400", "CLITDC=2", "CLIACL=" + Acl("", "", "", "", "", "", "", "", "", "", "", "www.f.pt")), drVendedor, null, sVersao, out string sMsg), sMsg);

            BasBEFornecedor fornecedor = Erp.Base.Fornecedores.Edita("77");
            Assert.Equal(("Fornecedor SA", "500300400", 2d, "www.f.pt", "EUR"), (fornecedor.Nome, fornecedor.NumContribuinte, fornecedor.Desconto, fornecedor.EnderecoWeb, fornecedor.Moeda));
        }

        /// <summary>
        /// Addresses are keyed by entity type C, the client in LCECOD and the first five characters
        /// of LCELCE, so "ARMAZEM1" becomes "ARMAZ".
        /// </summary>
        [Fact]
        public void pLocaisEntrega_CriaAMoradaDoClientePelosCincoPrimeirosCaracteres()
        {
            Assert.True(cPrimavera.pLocaisEntrega(Linha("LCE", "LCECOD=C1", "LCELCE=ARMAZEM1", "LCEMOR=Rua 2", "LCELOC=Braga", "LCECPT=4700-001", "LCETEL=253000000", "LCEPAI=PT"), drVendedor, null, sVersao, out string sMsg), sMsg);

            BasBEMoradaAlternativa morada = Erp.Base.MoradasAlternativas.Edita("C", "C1", "ARMAZ");
            Assert.Equal(("Rua 2", "Braga", "Braga", "4700-001", "253000000", "PT"), (morada.Morada, morada.Localidade, morada.LocalidadeCodigoPostal, morada.CodigoPostal, morada.Telefone, morada.Pais));
        }

        /// <summary>
        /// The contact key is client plus name, so "C1" + "Ana" gives "C1Ana". CNTCID becomes its
        /// ID and CNTCRG the job title on the single client link. CNTHOB and CNTOBS become two
        /// notes, in that order.
        /// </summary>
        [Fact]
        public void pContactos_CriaOContactoComALigacaoAoClienteEAsDuasNotas()
        {
            Assert.True(cPrimavera.pContactos(Linha("CNT", "CNTCID=ID1", "CNTCLI=C1", "CNTNOM=Ana", "CNTCRG=Gerente", "CNTTEL=220000009", "CNTHOB=Golfe", "CNTOBS=Prefere manhãs"), drVendedor, null, sVersao, out string sMsg), sMsg);

            BasBEContacto contacto = Erp.Base.Contactos.Edita("C1Ana");
            Assert.Equal(("ID1", "Ana", "220000009"), (contacto.ID, contacto.PrimeiroNome, contacto.Telefone));
            BasBELinhaContactoEntidade ligacao = Assert.Single(contacto.LinhasEntidade);
            Assert.Equal(("C", "C1", "LORREVEX", "Gerente", "ID1"), (ligacao.TipoEntidade, ligacao.Entidade, ligacao.TipoContacto, ligacao.Cargo, ligacao.IDContacto));
            // The LORREVEX contact type must be enabled for clients.
            Assert.True(Erp.Base.TiposContacto.Edita("LORREVEX").Clientes);
            Assert.Equal(new[] { "HOBBY:Golfe", "OBSERVACOES:Prefere manhãs" }, contacto.LinhasNota.Select(n => n.Resumo + ":" + n.Descricao));
        }

        /// <summary>
        /// Edits change only what the row sends, and they stamp the last-update date.
        /// </summary>
        [Fact]
        public void EdicaoMantemOQueAAppNaoEnviaEMarcaAActualizacao()
        {
            Erp.Base.Clientes.Actualiza(new BasBECliente { Cliente = "C1", Nome = "Antigo", Vendedor = "V9", Zona = "SUL", Observacoes = "Antiga" });
            Assert.True(cPrimavera.pCliente(Cli("C", "C1", "CLINOM=Novo", "CLIACL=" + Acl("", "", "", "", "", "", "", "", "", "V1")), drVendedor, null, sVersao, out string sMsg), sMsg);
            BasBECliente cliente = Erp.Base.Clientes.Edita("C1");
            // The name changes, but seller V9 stays even though CLIACL sends V1, and the zone and
            // remarks survive.
            Assert.Equal(("Novo", "V9", "SUL", "Antiga", DateTime.Today), (cliente.Nome, cliente.Vendedor, cliente.Zona, cliente.Observacoes, cliente.DataUltimaActualizacao.Date));

            Erp.CRM.EntidadesExternas.Actualiza(new CrmBEEntidadeExterna { Entidade = "123", Vendedor = "V9" });
            Assert.True(cPrimavera.pCliente(Cli("P", "P.123", "CLINOM=Novo", "CLIACL=" + Acl("", "", "", "", "", "", "", "", "", "V1")), drVendedor, null, sVersao, out sMsg), sMsg);
            CrmBEEntidadeExterna prospecto = Erp.CRM.EntidadesExternas.Edita("123");
            Assert.Equal(("Novo", "V9", DateTime.Today), (prospecto.Nome, prospecto.Vendedor, prospecto.DataUltAct.Date));

            // ARMAZEM1 and ARMAZEM2 both cut to "ARMAZ", so the second call edits the first
            // address and one record with "Rua 2" remains.
            Assert.True(cPrimavera.pLocaisEntrega(Linha("LCE", "LCECOD=C1", "LCELCE=ARMAZEM1", "LCEMOR=Rua 1"), drVendedor, null, sVersao, out sMsg), sMsg);
            Assert.True(cPrimavera.pLocaisEntrega(Linha("LCE", "LCECOD=C1", "LCELCE=ARMAZEM2", "LCEMOR=Rua 2"), drVendedor, null, sVersao, out sMsg), sMsg);
            Assert.Equal("Rua 2", Assert.Single(Erp.Base.MoradasAlternativas.Todos).Morada);
        }

        /// <summary>
        /// CLIACL field 9 set to "A" takes the creation date from CLIDTC and CLIHRC, for clients
        /// and suppliers alike. For example, 20240315 with 1030 gives day 15 at 10:30.
        /// </summary>
        [Fact]
        public void CriadoNaAppCampo9AGuardaADataDaApp()
        {
            string sAcl = Acl("", "", "", "", "", "", "", "", "A", "V1");
            DateTime dApp = new DateTime(2024, 3, 15, 10, 30, 0);
            Assert.True(cPrimavera.pCliente(Cli("C", "C1", "CLIACL=" + sAcl, "CLIDTC=20240315", "CLIHRC=1030"), drVendedor, null, sVersao, out string sMsg), sMsg);
            Assert.True(cPrimavera.pFornecedor(Cli("F", "F.77", "CLIACL=" + sAcl, "CLIDTC=20240315", "CLIHRC=1030"), drVendedor, null, sVersao, out sMsg), sMsg);
            // C2 has "A" in field 10 rather than field 9, so it gets today's date.
            Assert.True(cPrimavera.pCliente(Cli("C", "C2", "CLIACL=" + Acl("", "", "", "", "", "", "", "", "", "A"), "CLIDTC=20240315", "CLIHRC=1030"), drVendedor, null, sVersao, out sMsg), sMsg);

            Assert.Equal(dApp, Erp.Base.Clientes.Edita("C1").DataCriacao);
            Assert.Equal(dApp, Erp.Base.Fornecedores.Edita("77").DataCriacao);
            Assert.Equal(DateTime.Today, Erp.Base.Clientes.Edita("C2").DataCriacao.Date);
        }

        /// <summary>
        /// Re-sending a contact replaces its notes with those sent, and it adds no second client
        /// link.
        /// </summary>
        [Fact]
        public void pContactos_SoComHobbyGuardaANotaAoCriarEAoEditar()
        {
            Assert.True(cPrimavera.pContactos(Linha("CNT", "CNTCID=ID1", "CNTCLI=C1", "CNTNOM=Ana", "CNTHOB=Golfe", "CNTOBS=Prefere manhãs"), drVendedor, null, sVersao, out string sMsg), sMsg);
            // ID1 is sent again with only a hobby, so the remark note is expected to go and the
            // hobby to become Ténis.
            Assert.True(cPrimavera.pContactos(Linha("CNT", "CNTCID=ID1", "CNTCLI=C1", "CNTNOM=Ana", "CNTHOB=Ténis"), drVendedor, null, sVersao, out sMsg), sMsg);
            Assert.True(cPrimavera.pContactos(Linha("CNT", "CNTCID=ID2", "CNTCLI=C1", "CNTNOM=Rui", "CNTHOB=Pesca"), drVendedor, null, sVersao, out sMsg), sMsg);

            // These lookups use CNTCID, not the client-plus-name key.
            Assert.Equal(new[] { "HOBBY:Ténis" }, Erp.Base.Contactos.EditaID("ID1").LinhasNota.Select(n => n.Resumo + ":" + n.Descricao));
            Assert.Equal(new[] { "HOBBY:Pesca" }, Erp.Base.Contactos.EditaID("ID2").LinhasNota.Select(n => n.Resumo + ":" + n.Descricao));
            Assert.Single(Erp.Base.Contactos.EditaID("ID1").LinhasEntidade);
        }

        /// <summary>
        /// Mapa routes extra CLI columns to Clientes targets, whether CDU_ user fields or standard
        /// properties. The supplier checks show that suppliers take the same maps.
        /// </summary>
        [Fact]
        public void CamposUtilizador_MapaParaCampoCDUEParaPropriedade()
        {
            Mapa("CLI", 1, "CLIVIS", "Clientes.CDU_Visitas");
            Mapa("CLI", 2, "CLINOT", "Clientes.Observacoes");
            Mapa("CLI", 3, "CLIDSC", "Clientes.Desconto");
            Mapa("CLI", 4, "CLILCV", "Clientes.LimiteCredValor");
            // CDU_Visitas is declared as an integer on both entity types, so "7" is expected back
            // as the integer 7.
            Empresa.DefineCampoUtil<BasBECliente>("CDU_Visitas", StdBETipos.EnumTipoCampo.ettiInteiro);
            Empresa.DefineCampoUtil<BasBEFornecedor>("CDU_Visitas", StdBETipos.EnumTipoCampo.ettiInteiro);
            // Supplier 77 exists beforehand, so pFornecedor edits it.
            Erp.Base.Fornecedores.Actualiza(new BasBEFornecedor { Fornecedor = "77" });

            Assert.True(cPrimavera.pCliente(Cli("C", "C1", "CLIVIS=7", "CLINOT=Mapeada", "CLIDSC=7.5", "CLILCV=1"), drVendedor, null, sVersao, out string sMsg), sMsg);
            Assert.True(cPrimavera.pFornecedor(Cli("F", "F.77", "CLIVIS=7", "CLINOT=Mapeada", "CLIDSC=7.5", "CLILCV=1"), drVendedor, null, sVersao, out sMsg), sMsg);

            BasBECliente cliente = Erp.Base.Clientes.Edita("C1");
            Assert.Equal((object)7, (object)Assert.Single(cliente.CamposUtil).Valor);
            // CLIDSC=7.5 becomes the discount, and CLILCV=1 switches the value credit limit on.
            Assert.Equal(("Mapeada", 7.5, true), (cliente.Observacoes, cliente.Desconto, cliente.LimiteCredValor));
            BasBEFornecedor fornecedor = Erp.Base.Fornecedores.Edita("77");
            StdBECampo campo = Assert.Single(fornecedor.CamposUtil);
            Assert.Equal(("CDU_Visitas", StdBETipos.EnumTipoCampo.ettiInteiro, (object)7), (campo.Nome, campo.Tipo, (object)campo.Valor));
            Assert.Equal(("Mapeada", 7.5), (fornecedor.Observacoes, fornecedor.Desconto));
        }

        /// <summary>
        /// A non-numeric CLIPRC makes pCliente return false with the value quoted in the message,
        /// and no client C1 is saved.
        /// </summary>
        [Fact]
        public void pCliente_LinhaDePrecoNaoNumericaNaoDeixaOClienteEDevolveAMensagem()
        {
            Assert.False(cPrimavera.pCliente(Cli("C", "C1", "CLIPRC=x"), drVendedor, null, sVersao, out string sMsg));
            Assert.Contains("'x'", sMsg);
            Assert.False(Erp.Base.Clientes.Existe("C1"));
        }
    }
}
