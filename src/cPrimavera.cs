/*
 * Pushes customer, prospect, supplier, delivery address and contact records, each held in a
 * DataRow from the sales app, into a Primavera company through one static ErpBS session. pInitAPI
 * opens the company from stored configuration and must succeed before any other method runs,
 * because they all use the shared PrimaveraApp field without checking it. pDisposeAPI closes that
 * session. Each sync method starts a transaction, creates the record or loads it for editing,
 * copies the row's columns into it, and saves it. It then commits, or rolls back on any exception,
 * and returns true only when the message it reports is empty.
 */
namespace SolsaVio
{
    using System;
    using System.Data;
    using System.Linq;
    using System.Reflection;

    using MSSDUtils;
    using LORREVEXDatabase;
    using StdBE100;
    using ErpBS100;
    using BasBE100;
    using CrmBE100;
    using CmpBE100;
    using InvBE100;
    using StpBE100;
    using VndBE100;
    using ITesBS100;
    using ICctBS100;
    using IStpBS100;
    using IInvBS100;
    using ICmpBS100;
    using IVndBS100;
    using ICrmBS100;
    using IBasBS100;
    using CctBE100;
    using SQLiteUtils;

    public partial class cPrimavera
    {
        /// <summary>
        /// Shared Primavera session used by every method here; it is null until pInitAPI creates it
        /// and again after pDisposeAPI.
        /// </summary>
        static private ErpBS100.ErpBS PrimaveraApp;

        /// <summary>
        /// Creates the ErpBS object and opens the configured company, reporting any failure in sMsg
        /// with a prefix naming which step failed. The field keeps the new object even when opening
        /// the company fails afterwards.
        /// </summary>
        public static Boolean pInitAPI(out String sMsg)
        {
            sMsg = "";
            try
            {
                // Creation and opening are in separate try blocks so the message can say whether
                // the object could not be built or the company could not be opened.
                PrimaveraApp = new ErpBS100.ErpBS();
            }
            catch (Exception ex)
            {
                sMsg = "Create Object App : " + ex.Message;
                return false;
            }
            try
            {
                // Dados para a Empresa
                String sEmpresa = cDatabase.pGetParValue("CFGEmpresa");
                // Company code, user name and password all come from the local parameter table
                // read through cDatabase.pGetParValue.
                String sUtilizador = cDatabase.pGetParValue("CFGToPCUserName");
                String sPasswordPri = "";
                String senPasswordPri = cDatabase.pGetParValue("CFGToPCPassword");
                // A stored password that starts with the "ENCRYPTED:" prefix is decrypted from the
                // text after the prefix. Any other value is used as it stands.
                if (cStrings.sysLeft(senPasswordPri, "ENCRYPTED:".Length) == "ENCRYPTED:")
                    cEncryption.Decrypt_LORREVEX(cStrings.sysMiddle(senPasswordPri, "ENCRYPTED:".Length), cDatabase.sEncryptionPassword, "<APPLICATION_DECRYPTION_KEY>", out sPasswordPri, out sMsg);
                else sPasswordPri = senPasswordPri;
                StdBETransaccao pTrans = null;
                // An empty instance parameter falls back to the "DEFAULT" instance.
                String instancia = cDatabase.pGetParValue("CFGPriInstancia");
                if (instancia == "")
                    instancia = "DEFAULT";
                Boolean bPlat = true;
                // CFGERPVersion "1" opens the company on the tpProfissional platform, and any
                // other value opens it on tpEmpresarial. Both open an OLE link with a null
                // transaction object.
                if (cDatabase.pGetParValue("CFGERPVersion") == "1")
                    PrimaveraApp.AbreEmpresaTrabalho(StdBETipos.EnumTipoPlataforma.tpProfissional, sEmpresa, sUtilizador, sPasswordPri, StdBETipos.EmunTipoLigacao.OLE, pTrans, instancia, bPlat);
                else
                    PrimaveraApp.AbreEmpresaTrabalho(StdBETipos.EnumTipoPlataforma.tpEmpresarial, sEmpresa, sUtilizador, sPasswordPri, StdBETipos.EmunTipoLigacao.OLE, pTrans, instancia, bPlat);
            }
            catch (Exception ex)
            {
                sMsg = "Abrir empresa : " + ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Closes the company and clears the field, so a second call does nothing and pInitAPI must
        /// run again before further syncs.
        /// </summary>
        public static void pDisposeAPI()
        {
            if (PrimaveraApp != null)
            {
                PrimaveraApp.FechaEmpresaTrabalho();
                PrimaveraApp = null;
            }
        }

        #region Clientes

        /// <summary>
        /// Writes one client row to Primavera. CLITIP "C" maps it to a customer, and "P" maps it to
        /// a CRM external entity flagged as a potential customer. With any other CLITIP nothing is
        /// written, but the empty transaction is still committed and the method returns true.
        /// </summary>
        public static Boolean pCliente(DataRow dtCLI, DataRow drCurrentSalesman, cSQLiteDatabase srv_database, String sLORREVEXProductVersion, out String sMsg)
        {
            sMsg = "";
            BasBECliente myObjPriCLI = null;
            CrmBEEntidadeExterna myObjPriEE = null;
            try
            {
                // Everything from here to TerminaTransaccao, including the second save that
                // carries the user fields, commits or rolls back as one unit.
                PrimaveraApp.IniciaTransaccao();
                Boolean bEdit = false;
                // ToUpper makes the type test case-insensitive, so "c" and "C" both select the
                // customer branch.
                if (dtCLI["CLITIP"].ToString().ToUpper() == "C")
                {
                    // Cliente
                    String strValue = dtCLI["CLICOD"].ToString();
                    // Se não é para editar -> criar
                    if (PrimaveraApp.Base.Clientes.Existe(strValue) == false)
                    {
                        // chave (campo obrigatorio)
                        myObjPriCLI = new BasBECliente();
                        // A new customer's key is CLICOD taken as it stands, with no prefix
                        // removed, unlike the prospect and supplier branches.
                        myObjPriCLI.Cliente = strValue;
                        // automaticos
                        // vendedor e data criacao (campos obrigatorio)
                        strValue = cStrings.sysExtractString(dtCLI["CLIACL"].ToString(), 10, cStrings.sMSSSEPACL).Replace(cStrings.sMSSETX.ToString(), "");
                        // The salesman is taken from field 10 of CLIACL and set only on creation,
                        // so an edit keeps the salesman already stored in Primavera.
                        myObjPriCLI.Vendedor = strValue;
                        // Field 9 is checked again after the shared field updates below, so this
                        // creation-time assignment is overwritten there in every case.
                        if (cStrings.sysExtractString(dtCLI["CLIACL"].ToString(), 9, cStrings.sMSSSEPACL).Replace(cStrings.sMSSETX.ToString(), "") == "A")
                            myObjPriCLI.DataCriacao = cConversions.sysLORREVEXDateTimeToDateTime(dtCLI["CLIDTC"].ToString() + dtCLI["CLIHRC"].ToString());
                    }
                    else
                    {
                        // An existing customer is loaded for editing, and bEdit later makes the
                        // code stamp DataUltimaActualizacao.
                        myObjPriCLI = PrimaveraApp.Base.Clientes.Edita(strValue);
                        bEdit = true;
                    }
                    // Atualizar campos
                    // Condição Pagamento
                    strValue = dtCLI["CLICVD"].ToString();
                    // From here on each listed field is overwritten from the row on both create
                    // and edit, even when the row value is empty.
                    myObjPriCLI.CondPag = strValue;
                    // Pais
                    strValue = dtCLI["CLIPAI"].ToString();
                    myObjPriCLI.Pais = strValue;
                    // Moeda
                    strValue = PrimaveraApp.Contexto.MoedaBase;
                    // The currency is always the company's base currency, whatever the row holds.
                    myObjPriCLI.Moeda = strValue;
                    // Nome Fiscal
                    strValue = dtCLI["CLINOM"].ToString();
                    // The fiscal name and the display name both start as CLINOM. The display name
                    // is then replaced by CLINM2 only when CLINM2 is not empty.
                    myObjPriCLI.NomeFiscal = strValue;
                    myObjPriCLI.Nome = strValue;
                    // Nome Comercial
                    strValue = dtCLI["CLINM2"].ToString();
                    if (strValue != "")
                        myObjPriCLI.Nome = strValue;
                    // Morada Fiscal
                    strValue = dtCLI["CLIMOR"].ToString();
                    myObjPriCLI.Morada = strValue;
                    // Localidade
                    strValue = dtCLI["CLILOC"].ToString();
                    myObjPriCLI.Localidade = strValue;
                    // Localidade Código Postal
                    strValue = dtCLI["CLILOC"].ToString();
                    myObjPriCLI.LocalidadeCodigoPostal = strValue;
                    // Código Postal
                    strValue = dtCLI["CLICPT"].ToString();
                    myObjPriCLI.CodigoPostal = strValue;
                    // Telefone
                    strValue = dtCLI["CLITEL"].ToString();
                    myObjPriCLI.Telefone = strValue;
                    // Fax
                    strValue = dtCLI["CLIFAX"].ToString();
                    myObjPriCLI.Fax = strValue;
                    // Telemovel
                    strValue = dtCLI["CLITLM"].ToString();
                    myObjPriCLI.Telefone2 = strValue;
                    // Contribuinte
                    strValue = dtCLI["CLINCT"].ToString();
                    myObjPriCLI.NumContribuinte = strValue;
                    // Site
                    strValue = cStrings.sysExtractString(dtCLI["CLIACL"].ToString(), 12, cStrings.sMSSSEPACL).Replace(cStrings.sMSSETX.ToString(), "");
                    myObjPriCLI.EnderecoWeb = strValue;
                    // For new and edited customers alike, CLIACL field 9 equal to "A" keeps the
                    // sales-app creation timestamp. Otherwise the creation date becomes the
                    // current time, also when editing.
                    if (cStrings.sysExtractString(dtCLI["CLIACL"].ToString(), 9, cStrings.sMSSSEPACL).Replace(cStrings.sMSSETX.ToString(), "") == "A")
                        myObjPriCLI.DataCriacao = cConversions.sysLORREVEXDateTimeToDateTime(dtCLI["CLIDTC"].ToString() + dtCLI["CLIHRC"].ToString());
                    else myObjPriCLI.DataCriacao = DateTime.Now;
                    // Tabela preco
                    int TabPreco = (int.Parse(dtCLI["CLIPRC"].ToString()) - 1);
                    // The app's price table is one-based and Primavera's price line is zero-based.
                    // CLIPRC "3" gives line "2", and "0" would give -1, which is raised to "0". A
                    // non-numeric CLIPRC makes int.Parse throw, and the catch rolls the
                    // transaction back.
                    if (TabPreco < 0) TabPreco = 0;
                    strValue = TabPreco.ToString();
                    myObjPriCLI.LinhaPrecos = strValue;
                    // Taxa Descontos
                    strValue = dtCLI["CLITDC"].ToString();
                    // float.Parse uses the current culture, so CLITDC has to use that culture's
                    // decimal separator or the parse throws and the whole row is rolled back.
                    myObjPriCLI.Desconto = float.Parse(strValue);
                    // Zona
                    strValue = dtCLI["CLIZON"].ToString();
                    // Zona, Observacoes, ActividadeEmpresarial and SujeitoRecargo are written only
                    // when the row supplies a value or an "S" flag. An edit therefore never clears
                    // them or sets the two flags back to false.
                    if (strValue != null && strValue != "")
                        myObjPriCLI.Zona = strValue;
                    // Observações
                    strValue = dtCLI["CLIOBS"].ToString();
                    if (strValue != null && strValue != "")
                        myObjPriCLI.Observacoes = strValue;
                    // Actividade Empresarial
                    if (cStrings.sysExtractString(dtCLI["CLIACL"].ToString(), 4, cStrings.sMSSSEPACL).Replace(cStrings.sMSSETX.ToString(), "") == "S")
                        myObjPriCLI.ActividadeEmpresarial = true;
                    // Requer recargo equivalencia
                    if (dtCLI["CLIREQ"].ToString() == "S")
                        myObjPriCLI.SujeitoRecargo = true;
                    // Data Actualizacao
                    if (bEdit == true)
                        myObjPriCLI.DataUltimaActualizacao = DateTime.Now;
                    // Gravar
                    PrimaveraApp.Base.Clientes.Actualiza(myObjPriCLI);
                    // Gravar UDF's se existirem
                    myObjPriCLI = PrimaveraApp.Base.Clientes.Edita(dtCLI["CLICOD"].ToString());
                    // The user-defined fields are filled on a copy freshly reloaded after the
                    // first save. The CRM entity reference is passed too, though it is null in
                    // this branch. Only a false result with a non-empty message aborts. A false
                    // result with an empty message still lets the second save run.
                    if (!PreencheCamposUtilizadorEnt(ref myObjPriCLI, ref myObjPriEE, dtCLI, "CLI", srv_database, sLORREVEXProductVersion, out sMsg) && sMsg != "")
                        throw new Exception(sMsg);
                    // This second Actualiza stores the user fields in the same transaction as the
                    // main record.
                    PrimaveraApp.Base.Clientes.Actualiza(myObjPriCLI);
                }
                else if (dtCLI["CLITIP"].ToString().ToUpper() == "P")
                {
                    // Prospect
                    String strValue = dtCLI["CLICOD"].ToString();
                    // A leading "P." or "p." is stripped, so "P.1234" becomes entity "1234". A
                    // code shorter than two characters makes Substring throw, and the row is
                    // rolled back with that exception's message.
                    if (strValue.Substring(0, 2).ToUpper() == "P.")
                        strValue = strValue.Substring(2, strValue.Length - 2);
                    // Se não é para editar -> criar
                    if (PrimaveraApp.CRM.EntidadesExternas.Existe(strValue) == false)
                    {
                        // Chave (campo obrigatorio)
                        myObjPriEE = new CrmBEEntidadeExterna();
                        // New prospects are created active and marked as potential customers. The
                        // salesman and the optional creation timestamp are set only here, not on
                        // edit.
                        myObjPriEE.Entidade = strValue;
                        // Campos automaticos
                        // Potencial Cliente
                        myObjPriEE.PotencialCliente = true;
                        // Activo
                        myObjPriEE.Activo = true;
                        // vendedor e data criacao (campos obrigatorio)
                        if (cStrings.sysExtractString(dtCLI["CLIACL"].ToString(), 9, cStrings.sMSSSEPACL).Replace(cStrings.sMSSETX.ToString(), "") == "A")
                            myObjPriEE.DataCriacao = cConversions.sysLORREVEXDateTimeToDateTime(dtCLI["CLIDTC"].ToString() + dtCLI["CLIHRC"].ToString());
                        // As for customers, the salesman comes from field 10 of CLIACL.
                        strValue = cStrings.sysExtractString(dtCLI["CLIACL"].ToString(), 10, cStrings.sMSSSEPACL).Replace(cStrings.sMSSETX.ToString(), "");
                        myObjPriEE.Vendedor = strValue;
                    }
                    else
                    {
                        // An existing external entity is edited in place, and bEdit stamps
                        // DataUltAct before saving.
                        myObjPriEE = PrimaveraApp.CRM.EntidadesExternas.Edita(strValue);
                        bEdit = true;
                    }
                    // Atualizar campos
                    // Nome
                    strValue = dtCLI["CLINOM"].ToString();
                    myObjPriEE.Nome = strValue;
                    // Morada
                    strValue = dtCLI["CLIMOR"].ToString();
                    myObjPriEE.Morada = strValue;
                    // Localidade
                    strValue = dtCLI["CLILOC"].ToString();
                    myObjPriEE.Localidade = strValue;
                    // Localidade Postal
                    strValue = dtCLI["CLILOC"].ToString();
                    myObjPriEE.CodPostalLocal = strValue;
                    // Código Postal
                    strValue = dtCLI["CLICPT"].ToString();
                    myObjPriEE.CodPostal = strValue;
                    // Telefone
                    strValue = dtCLI["CLITEL"].ToString();
                    myObjPriEE.Telefone = strValue;
                    // Telemovel
                    strValue = dtCLI["CLITLM"].ToString();
                    myObjPriEE.Telemovel = strValue;
                    // Fax
                    strValue = dtCLI["CLIFAX"].ToString();
                    myObjPriEE.Fax = strValue;
                    // E-mail
                    strValue = dtCLI["CLIEML"].ToString();
                    myObjPriEE.Email = strValue;
                    // Pais
                    strValue = dtCLI["CLIPAI"].ToString();
                    myObjPriEE.Pais = strValue;
                    // Contribuinte
                    strValue = dtCLI["CLINCT"].ToString();
                    myObjPriEE.NumContrib = strValue;
                    // Site
                    strValue = cStrings.sysExtractString(dtCLI["CLIACL"].ToString(), 12, cStrings.sMSSSEPACL).Replace(cStrings.sMSSETX.ToString(), "");
                    myObjPriEE.EnderecoWeb = strValue;
                    // Zona
                    strValue = dtCLI["CLIZON"].ToString();
                    // An empty zone leaves the stored zone untouched. The next block sets
                    // TipoMercado to "1" when the country is filled in and its IntrastatPais
                    // attribute is not "PT", and to "0" otherwise.
                    if (strValue != null && strValue != "")
                        myObjPriEE.Zona = strValue;
                    // Tipo de mercado
                    if ((dtCLI["CLIPAI"].ToString() != "" && (PrimaveraApp.Base.Paises.DaValorAtributo(dtCLI["CLIPAI"].ToString(), "IntrastatPais")) != "PT"))
                        myObjPriEE.TipoMercado = "1";
                    else myObjPriEE.TipoMercado = "0";
                    // Data Actualizacao
                    if (bEdit == true)
                        myObjPriEE.DataUltAct = DateTime.Now;
                    // Gravar
                    PrimaveraApp.CRM.EntidadesExternas.Actualiza(myObjPriEE);
                    // Gravar UDF's se existirem
                    myObjPriEE = PrimaveraApp.CRM.EntidadesExternas.Edita(myObjPriEE.Entidade);
                    // The reload uses the Entidade just saved, which is the key with any "P."
                    // prefix already removed, so it matches what was written.
                    if (!PreencheCamposUtilizadorEnt(ref myObjPriCLI, ref myObjPriEE, dtCLI, "CLI", srv_database, sLORREVEXProductVersion, out sMsg) && sMsg != "")
                        throw new Exception(sMsg);
                    PrimaveraApp.CRM.EntidadesExternas.Actualiza(myObjPriEE);
                }
                // The message is cleared after a commit so that text left in sMsg by the
                // user-field step cannot turn a success into a failure.
                PrimaveraApp.TerminaTransaccao();
                sMsg = "";
            }
            catch (Exception ex)
            {
                // Any exception, whether thrown by Primavera or raised here from sMsg, ends up as
                // the returned message and undoes every save made since IniciaTransaccao.
                sMsg = ex.Message;
                PrimaveraApp.DesfazTransaccao();
            }
            finally
            {
                myObjPriCLI = null;
            }
            // The result only reflects whether sMsg is empty, so callers should read sMsg for the
            // reason whenever this returns false.
            return (sMsg == "");
        }

        #endregion

        #region Locais de Entrega

        /// <summary>
        /// Creates or updates a customer's alternative delivery address, keyed by entity type "C",
        /// customer LCECOD and the first five characters of LCELCE.
        /// </summary>
        public static Boolean pLocaisEntrega(DataRow dtLCE, DataRow drCurrentSalesman, cSQLiteDatabase srv_database, String sLORREVEXProductVersion, out String sMsg)
        {
            sMsg = "";
            BasBEMoradaAlternativa myObjPriLE = null;
            try
            {
                PrimaveraApp.IniciaTransaccao();
                // Only five characters of LCELCE form the key, so two rows whose LCELCE values
                // share those characters update the same address.
                string sMoradaAlternativa = cStrings.sysLeft(dtLCE["LCELCE"].ToString(), 5);
                // Existence is tested with the same three-part key that Edita uses, so an existing
                // address is always edited rather than duplicated.
                if (!PrimaveraApp.Base.MoradasAlternativas.Existe("C", dtLCE["LCECOD"].ToString(), sMoradaAlternativa))
                {
                    myObjPriLE = new BasBEMoradaAlternativa();
                    myObjPriLE.MoradaAlternativa = sMoradaAlternativa;
                    myObjPriLE.Entidade = dtLCE["LCECOD"].ToString();
                    myObjPriLE.TipoEntidade = "C";
                }
                else
                {
                    myObjPriLE = PrimaveraApp.Base.MoradasAlternativas.Edita("C", dtLCE["LCECOD"].ToString(), sMoradaAlternativa);
                }

                // Atualizar campos
                myObjPriLE.Morada = dtLCE["LCEMOR"].ToString();
                myObjPriLE.Localidade = dtLCE["LCELOC"].ToString();
                myObjPriLE.CodigoPostal = dtLCE["LCECPT"].ToString();
                myObjPriLE.LocalidadeCodigoPostal = dtLCE["LCELOC"].ToString();
                myObjPriLE.Telefone = dtLCE["LCETEL"].ToString();
                myObjPriLE.Pais = dtLCE["LCEPAI"].ToString();

                // CamposUtil starts empty and is filled by PreencheCamposUtilizador from the row,
                // with the record's current user fields passed as defaults. It replaces the
                // record's fields only when the call succeeds and yields at least one item.
                StdBECampos CamposUtil = new StdBECampos();
                StdBECampos CamposUtilDef = myObjPriLE.CamposUtil;
                if (PreencheCamposUtilizador(dtLCE, ref CamposUtil, ref CamposUtilDef, myObjPriLE, myObjPriLE.GetType().GetProperties(), "LCE", srv_database, sLORREVEXProductVersion, out sMsg))
                    if (CamposUtil.NumItens > 0) myObjPriLE.CamposUtil = CamposUtil;

                // A non-empty message from the user-field step aborts the save even when that step
                // returned true.
                if (sMsg != "") throw new Exception(sMsg);
                else PrimaveraApp.Base.MoradasAlternativas.Actualiza(myObjPriLE);

                PrimaveraApp.TerminaTransaccao();
                sMsg = "";
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
                PrimaveraApp.DesfazTransaccao();
            }
            finally
            {
                myObjPriLE = null;
            }
            // Returns true only when the commit ran and sMsg was cleared.
            return (sMsg == "");
        }

        #endregion

        #region Contactos

        /// <summary>
        /// Creates or updates a contact, its "LORREVEX" link to customer CNTCLI, and its
        /// HOBBY/OBSERVACOES notes, all in one transaction.
        /// </summary>
        public static Boolean pContactos(DataRow dtCNT, DataRow drCurrentSalesman, cSQLiteDatabase srv_database, String sLORREVEXProductVersion, out String sMsg)
        {
            sMsg = "";
            BasBEContacto myObjPriCNT = null;
            BasBELinhasContactoNota myObjLinhasNota = null;
            BasBELinhaContactoNota myObjLinhaNota = null;
            BasBELinhasContactoEntidade myObjLinhasEnt = null;
            BasBELinhaContactoEntidade myObjLinhaEnt = null;
            BasBETipoContacto myObjTipoContacto = null;

            // myIDContacto holds the contact ID so the entity link and the note lines can
            // reference it. bEdit is what triggers clearing the old notes.
            String myIDContacto = "";
            Boolean bEdit = false;
            try
            {
                PrimaveraApp.IniciaTransaccao();

                // Id do contacto
                String strValue = dtCNT["CNTCID"].ToString();
                // Atribuir ID se este vem vazio
                if (cStrings.sysExtractString(dtCNT["CNTACL"].ToString(), 10, cStrings.sMSSSEPACL) == "A")
                {
                    // When field 10 of CNTACL is "A", CNTCID is rebuilt into the ID format
                    // Primavera expects. A "0000" prefix, four pieces of CNTCID joined by hyphens
                    // and a "0000000" suffix surround the pieces of the app's ID.
                    strValue = "0000" + cStrings.sysLeft(dtCNT["CNTCID"].ToString(), 5);
                    strValue = strValue + cStrings.sysMiddle(dtCNT["CNTCID"].ToString(), 5, 4) + "-";
                    strValue = strValue + cStrings.sysMiddle(dtCNT["CNTCID"].ToString(), 9, 4) + "-";
                    strValue = strValue + cStrings.sysMiddle(dtCNT["CNTCID"].ToString(), 13, 4) + "-";
                    strValue = strValue + cStrings.sysRight(dtCNT["CNTCID"].ToString(), 5) + "0000000";
                }
                // Se não é para editar -> criar
                if (!PrimaveraApp.Base.Contactos.ExisteID(strValue))
                {
                    myObjPriCNT = new BasBEContacto();
                    // Criar Contacto
                    string strSeedContact = dtCNT["CNTCLI"].ToString();
                    // The contact key is CNTCLI plus CNTNOM, cut to 15 characters when longer.
                    // With CNTCLI of 4 characters and CNTNOM of 15, the total 19 is 4 over, so 15
                    // − 4 = 11 name characters are requested. Apostrophes become "´" after the
                    // cut, so the length does not change.
                    if ((dtCNT["CNTCLI"].ToString() + dtCNT["CNTNOM"].ToString()).Length > 15)
                        strSeedContact += cStrings.sysLeft(dtCNT["CNTNOM"].ToString(), dtCNT["CNTNOM"].ToString().Length - ((dtCNT["CNTCLI"].ToString() + dtCNT["CNTNOM"].ToString()).Length - 15)).Replace("'", "´");
                    else
                        strSeedContact += dtCNT["CNTNOM"].ToString().Replace("'", "´");
                    // The key is unique among contacts but the ID is a different value, so a fresh
                    // ID can still collide on the key. Suffixes are then tried in order.
                    if (PrimaveraApp.Base.Contactos.Existe(strSeedContact))
                    {
                        int seed = 0;
                        string sContactTmp = "";
                        Boolean bOk = false;
                        while (!bOk)
                        {
                            // The suffix counts up from 0: "C001Maria" taken tries "C001Maria_0",
                            // then "C001Maria_1", until one is free. A suffixed key can therefore
                            // be longer than 15 characters.
                            sContactTmp = strSeedContact + "_" + seed.ToString();
                            if (!(PrimaveraApp.Base.Contactos.Existe(sContactTmp)))
                            {
                                bOk = true;
                                strSeedContact = sContactTmp;
                            }
                            else seed = seed + 1;
                        }
                    }
                    // A new contact gets both the unique key and the computed ID. An edited
                    // contact keeps its existing key and is found by ID only.
                    myObjPriCNT.Contacto = strSeedContact;
                    myObjPriCNT.ID = strValue;
                    myIDContacto = myObjPriCNT.ID;
                }
                else
                {
                    myObjPriCNT = PrimaveraApp.Base.Contactos.EditaID(strValue);
                    myIDContacto = myObjPriCNT.ID;
                    bEdit = true;
                }
                // Atualizar campos
                // Nome
                myObjPriCNT.PrimeiroNome = dtCNT["CNTNOM"].ToString().Replace("'", "´");
                myObjPriCNT.Telefone = dtCNT["CNTTEL"].ToString();
                // Telemovel
                myObjPriCNT.Telemovel = dtCNT["CNTTLM"].ToString();
                // Fax
                myObjPriCNT.Fax = dtCNT["CNTFAX"].ToString();
                // E-mail
                myObjPriCNT.Email = dtCNT["CNTEML"].ToString();
                // Data aniversário
                if (dtCNT["CNTANI"].ToString() != "")
                {
                    // A four-character CNTANI is read as month then day. An eight-character value
                    // is a full date. Any other non-empty length leaves the birth date untouched.
                    if (dtCNT["CNTANI"].ToString().Length == 4)
                    {
                        // The year is kept from the stored birth date, or replaced by the current
                        // year when it is before 1900, which covers a new contact with no date
                        // yet.
                        int nAno = myObjPriCNT.DataNascimento.Year;
                        if (nAno < 1900) nAno = DateTime.Now.Year;
                        int nMes = myObjPriCNT.DataNascimento.Month;
                        int nDia = myObjPriCNT.DataNascimento.Day;
                        // The date is rewritten only when month or day differ. With a stored date
                        // of 1985-03-12, CNTANI "0312" changes nothing, and "0420" builds
                        // "19850420" and sets 20 April 1985.
                        if (nMes != cConversions.sysStringToInt(cStrings.sysLeft(dtCNT["CNTANI"].ToString(), 2))
                            || nDia != cConversions.sysStringToInt(cStrings.sysRight(dtCNT["CNTANI"].ToString(), 2)))
                            myObjPriCNT.DataNascimento = cConversions.sysLORREVEXDateToDateTime(nAno.ToString() + dtCNT["CNTANI"].ToString());
                    }
                    else if (dtCNT["CNTANI"].ToString().Length == 8)
                        myObjPriCNT.DataNascimento = cConversions.sysLORREVEXDateToDateTime(dtCNT["CNTANI"].ToString());
                }
                // LinhasEntidade
                myObjLinhaEnt = new BasBELinhaContactoEntidade();
                myObjLinhasEnt = myObjPriCNT.LinhasEntidade;
                // Looks for an existing LORREVEX-type link to this customer. When one is found, it
                // is edited and written through ActualizaContactoNaEntidade. Otherwise the fresh
                // line is inserted into the contact's link collection.
                if (myObjLinhasEnt.Where(x => x.TipoEntidade == "C" && x.Entidade == dtCNT["CNTCLI"].ToString() && x.TipoContacto == "LORREVEX").Count() > 0)
                {
                    myObjLinhaEnt = myObjLinhasEnt.Where(x => x.TipoEntidade == "C" && x.Entidade == dtCNT["CNTCLI"].ToString() && x.TipoContacto == "LORREVEX").First();
                }
                // nLin records whether an existing link was found. It has to be read before
                // TipoContacto is forced to "LORREVEX" below, or every line would look like an
                // existing one.
                int nLin = -1;
                if (myObjLinhaEnt.TipoContacto == "LORREVEX") nLin = 0;
                myObjLinhaEnt.TipoEntidade = "C";
                myObjLinhaEnt.Entidade = dtCNT["CNTCLI"].ToString();
                myObjLinhaEnt.Cargo = dtCNT["CNTCRG"].ToString().Replace("'", "´");
                myObjLinhaEnt.Email = dtCNT["CNTEML"].ToString();
                myObjLinhaEnt.Telefone = dtCNT["CNTTEL"].ToString();
                myObjLinhaEnt.Telemovel = dtCNT["CNTTLM"].ToString();
                // Each save stamps CriadoPor with the current app user, also on an existing link.
                myObjLinhaEnt.CriadoPor = "User LORREVEX - " + cDatabase.sUser;
                // The "LORREVEX" contact type is created on first use, flagged for customers, so
                // that the link line below can reference it.
                if (!PrimaveraApp.Base.TiposContacto.Existe("LORREVEX"))
                {
                    myObjTipoContacto = new BasBETipoContacto();
                    myObjTipoContacto.Clientes = true;
                    myObjTipoContacto.Descricao = "LORREVEX";
                    myObjTipoContacto.TipoContacto = "LORREVEX";
                    PrimaveraApp.Base.TiposContacto.Actualiza(myObjTipoContacto);
                }
                myObjLinhaEnt.TipoContacto = "LORREVEX";
                myObjLinhaEnt.IDContacto = myIDContacto;
                // A new line goes into the contact's own collection and is saved with the contact.
                // An existing line is written directly through the contacts service inside this
                // transaction.
                if (nLin == -1)
                    myObjLinhasEnt.Insere(myObjLinhaEnt);
                else
                    PrimaveraApp.Base.Contactos.ActualizaContactoNaEntidade(myObjLinhaEnt);
                // The collection is assigned back so the inserted line is part of the contact
                // saved by Actualiza.
                myObjPriCNT.LinhasEntidade = myObjLinhasEnt;
                // LinhasNota
                myObjLinhasNota = new BasBELinhasContactoNota();
                // On edit the stored notes are cleared, and the notes are always rebuilt from the
                // row. CNTHOB and CNTOBS each add one note only when not empty, so an empty field
                // drops that note.
                if (bEdit) myObjPriCNT.LinhasNota.RemoveTodos();
                if (dtCNT["CNTHOB"].ToString() != "")
                {
                    myObjLinhaNota = new BasBELinhaContactoNota();
                    myObjLinhaNota.Resumo = "HOBBY";
                    myObjLinhaNota.Descricao = dtCNT["CNTHOB"].ToString().Replace("'", "´");
                    myObjLinhaNota.IDContacto = myIDContacto;
                    // Each note gets a new GUID from the platform helper and the current time, so
                    // notes are recreated rather than matched on every save.
                    myObjLinhaNota.ID = PrimaveraApp.DSO.Plat.FuncoesGlobais.CriaGuid(true);
                    myObjLinhaNota.DataCriacao = DateTime.Now;
                    myObjLinhasNota.Insere(myObjLinhaNota);
                    myObjLinhaNota = null;
                }
                if (dtCNT["CNTOBS"].ToString() != "")
                {
                    myObjLinhaNota = new BasBELinhaContactoNota();
                    myObjLinhaNota.Resumo = "OBSERVACOES";
                    myObjLinhaNota.Descricao = dtCNT["CNTOBS"].ToString().Replace("'", "´");
                    myObjLinhaNota.IDContacto = myIDContacto;
                    myObjLinhaNota.ID = PrimaveraApp.DSO.Plat.FuncoesGlobais.CriaGuid(true);
                    myObjLinhaNota.DataCriacao = DateTime.Now;
                    myObjLinhasNota.Insere(myObjLinhaNota);
                }
                // The new note collection replaces the contact's collection, so only the HOBBY and
                // OBSERVACOES notes built here are kept.
                myObjPriCNT.LinhasNota = myObjLinhasNota;

                StdBECampos CamposUtil = new StdBECampos();
                StdBECampos CamposUtilDef = myObjPriCNT.CamposUtil;
                // User fields are filled on the contact object before the single Actualiza call,
                // unlike customers, where they need a reload and second save.
                if (PreencheCamposUtilizador(dtCNT, ref CamposUtil, ref CamposUtilDef, myObjPriCNT, myObjPriCNT.GetType().GetProperties(), "CNT", srv_database, sLORREVEXProductVersion, out sMsg))
                    if (CamposUtil.NumItens > 0) myObjPriCNT.CamposUtil = CamposUtil;

                // Any message from the user-field step aborts and rolls back, including the link
                // line already written through ActualizaContactoNaEntidade.
                if (sMsg != "") throw new Exception(sMsg);
                else PrimaveraApp.Base.Contactos.Actualiza(myObjPriCNT);

                PrimaveraApp.TerminaTransaccao();
                sMsg = "";
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
                PrimaveraApp.DesfazTransaccao();
            }
            finally
            {
                myObjPriCNT = null;
                myObjLinhasNota = null;
                myObjLinhaNota = null;
                myObjLinhasEnt = null;
                myObjLinhaEnt = null;
                myObjTipoContacto = null;
            }
            return (sMsg == "");
        }

        #endregion

        #region Fornecedor

        /// <summary>
        /// Creates or updates a supplier from a client-shaped row, using the same CLI columns and
        /// user-field table name as customers.
        /// </summary>
        public static Boolean pFornecedor(DataRow dtCLI, DataRow drCurrentSalesman, cSQLiteDatabase srv_database, String sLORREVEXProductVersion, out String sMsg)
        {
            sMsg = "";
            BasBEFornecedor myObjPriFRN = null;
            try
            {
                PrimaveraApp.IniciaTransaccao();

                // Código
                String strValue = dtCLI["CLICOD"].ToString();
                // A leading "F." or "f." is stripped from CLICOD, so "F.0007" becomes supplier
                // "0007". A code shorter than two characters throws and the row is rolled back.
                if (strValue.Substring(0, 2).ToUpper() == "F.")
                    strValue = strValue.Substring(2, strValue.Length - 2);
                // Se não é para editar -> criar
                if (!PrimaveraApp.Base.Fornecedores.Existe(strValue))
                {
                    // chave (campo obrigatorio)
                    myObjPriFRN = new BasBEFornecedor();
                    // Only the key is set at creation. Unlike customers, no salesman is assigned
                    // and no update date is stamped on edit.
                    myObjPriFRN.Fornecedor = strValue;
                }
                else
                {
                    myObjPriFRN = PrimaveraApp.Base.Fornecedores.Edita(strValue);
                }

                // Atualizar campos
                // Condição Pagamento
                strValue = dtCLI["CLICVD"].ToString();
                myObjPriFRN.CondPag = strValue;
                // Pais
                strValue = dtCLI["CLIPAI"].ToString();
                myObjPriFRN.Pais = strValue;
                // Moeda
                strValue = PrimaveraApp.Contexto.MoedaBase;
                // As for customers, the currency is always the company base currency and the
                // listed contact fields are overwritten even when empty.
                myObjPriFRN.Moeda = strValue;
                // Nome
                strValue = dtCLI["CLINOM"].ToString();
                myObjPriFRN.Nome = strValue;
                // Morada
                strValue = dtCLI["CLIMOR"].ToString();
                myObjPriFRN.Morada = strValue;
                // Localidade
                strValue = dtCLI["CLILOC"].ToString();
                myObjPriFRN.Localidade = strValue;
                // Localidade Código Postal
                strValue = dtCLI["CLILOC"].ToString();
                myObjPriFRN.LocalidadeCodigoPostal = strValue;
                // Código Postal
                strValue = dtCLI["CLICPT"].ToString();
                myObjPriFRN.CodigoPostal = strValue;
                // Telefone
                strValue = dtCLI["CLITEL"].ToString();
                myObjPriFRN.Telefone = strValue;
                // Fax
                strValue = dtCLI["CLIFAX"].ToString();
                myObjPriFRN.Fax = strValue;
                // Contribuinte
                strValue = dtCLI["CLINCT"].ToString();
                myObjPriFRN.NumContribuinte = strValue;
                // Taxa Descontos
                float Desconto = float.Parse(dtCLI["CLITDC"].ToString());
                // CLITDC is parsed with the current culture. A value that does not parse throws
                // and the supplier row is rolled back.
                myObjPriFRN.Desconto = Desconto;
                // Site
                strValue = cStrings.sysExtractString(dtCLI["CLIACL"].ToString(), 12, cStrings.sMSSSEPACL).Replace(cStrings.sMSSETX.ToString(), "");
                myObjPriFRN.EnderecoWeb = strValue;
                // As with customers, CLIACL field 9 equal to "A" keeps the app's creation
                // timestamp, and any other value stamps the current time.
                if (cStrings.sysExtractString(dtCLI["CLIACL"].ToString(), 9, cStrings.sMSSSEPACL).Replace(cStrings.sMSSETX.ToString(), "") == "A")
                    myObjPriFRN.DataCriacao = cConversions.sysLORREVEXDateTimeToDateTime(dtCLI["CLIDTC"].ToString() + dtCLI["CLIHRC"].ToString());
                else myObjPriFRN.DataCriacao = DateTime.Now;
                // Observações
                strValue = dtCLI["CLIOBS"].ToString();
                // Empty observations leave the stored text unchanged.
                if (strValue != null && strValue != "")
                    myObjPriFRN.Observacoes = strValue;

                StdBECampos CamposUtil = new StdBECampos();
                StdBECampos CamposUtilDef = myObjPriFRN.CamposUtil;
                // The record's current user fields are passed as defaults, and the new set
                // replaces them only when the call succeeds with at least one item.
                if (PreencheCamposUtilizador(dtCLI, ref CamposUtil, ref CamposUtilDef, myObjPriFRN, myObjPriFRN.GetType().GetProperties(), "CLI", srv_database, sLORREVEXProductVersion, out sMsg))
                    if (CamposUtil.NumItens > 0) myObjPriFRN.CamposUtil = CamposUtil;

                // A message left by the user-field step aborts the save whether the call returned
                // true or false.
                if (sMsg != "") throw new Exception(sMsg);
                else PrimaveraApp.Base.Fornecedores.Actualiza(myObjPriFRN);

                PrimaveraApp.TerminaTransaccao();
                sMsg = "";
            }
            catch (Exception ex)
            {
                sMsg = ex.Message;
                PrimaveraApp.DesfazTransaccao();
            }
            finally
            {
                myObjPriFRN = null;
            }
            return (sMsg == "");
        }

        #endregion

        #region Outras Funcoes
        /// <summary>
        /// Entry point used by the delivery-address, contact and supplier syncs. It forwards to the
        /// overload with an extra empty-string argument, passing every parameter through unchanged,
        /// including the ref collections the callers read afterwards.
        /// </summary>
        public static Boolean PreencheCamposUtilizador(DataRow linhadados, ref StdBECampos CamposUtili, ref StdBECampos CamposUtiliDef, object objectmss, PropertyInfo[] objProperty, String sTable, cSQLiteDatabase database, String sLORREVEXProductVersion, out String sMsg)
        {
            // The result and sMsg come straight from the overload, and callers treat a non-empty
            // sMsg as failure regardless of the boolean.
            return PreencheCamposUtilizador(linhadados, ref CamposUtili, ref CamposUtiliDef, objectmss, objProperty, sTable, database, sLORREVEXProductVersion, "", out sMsg);
        }
        #endregion
    }
}
