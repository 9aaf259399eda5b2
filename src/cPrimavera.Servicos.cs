/*
 * Writes one service record that arrived from a terminal into the Primavera technical services
 * module, inside a single ERP transaction. pServicos takes the service header row together with
 * its equipment, intervention, material and serial/lot rows. For each equipment row it creates or
 * edits the equipment object, then creates or edits the process keyed by document type, branch,
 * series and number. It then links files found in the terminal's ToPC folder as attachments and
 * creates or updates interventions with their material lines and serial numbers. Configuration
 * values read through cDatabase.pGetParValue choose states, cost price sources and whether
 * existing headers may be changed. Errors are raised as exceptions, which roll the transaction
 * back; the method then returns false with the message in sMsg.
 */
using LORREVEXDriver;
using System;
using System.Data;
using System.IO;
using System.Linq;

using LORREVEXDatabase;
using System.Reflection;
using MSSDUtils;

using ErpBS100;
using SQLiteUtils;

namespace SolsaVio
{
    public partial class cPrimavera   //só as funcoes que trabalham com Primavera
    {
        /*Static methods*/
        public static bool pServicos(DataRow dtSRV, DataRow[] dtSEQ, DataRow[] dtSIT, DataTable dtSMT, DataTable dtSLN, DataRow drCurrentSalesman, cSQLiteDatabase srv_database, string sLORREVEXProductVersion, int iTerminal, out string sMsg)
        {
            // sMsg is cleared first because the method's result is decided by whether it is still
            // empty at the end. Several calls below also write to it as an out parameter.
            sMsg = "";
            // Tracks whether IniciaTransaccao has run, so the catch block rolls back only a
            // transaction that was actually opened.
            bool transacao = false;

            try
            {
                //primeiro ve se user ja tem o Tecnico na batota
                cDriver.pLoadSalesmanSync(out sMsg);
                // pLoadSalesmanSync reports failure through sMsg rather than by throwing. Turning
                // that into an exception routes it to the catch block, and at this point no
                // transaction has been opened yet.
                if (sMsg != "") throw new Exception(sMsg);

                StpBE100.StpBEObjecto myEquip = null;
                StpBE100.StpBEProcesso myProc = null;
                StpBE100.StpBEIntervencao myInterv = null;
                // myFact is declared outside all loops. It is reassigned for every material line
                // before use, so no billing state carries over from one line to the next.
                StpBE100.StpBETipos.StpEstadoFacturacaoLinha myFact = StpBE100.StpBETipos.StpEstadoFacturacaoLinha.EmAberto;

                // The edited parameters object supplies the default section, origin, priority and
                // problem type used when new processes and interventions are built.
                StpBE100.StpBEParametros parconfig = PrimaveraApp.ServicosTecnicos.Parametros.Edita();

                string sFilial = PrimaveraApp.Base.Filiais.CodigoFilial;
                // The default document type is used when the series holds no type prefix.
                string sTipoDoc = "SRVC";
                string sSerie = dtSRV["SRVSER"].ToString();
                int iNumDoc = cConversions.sysStringToInt(dtSRV["SRVNDC"].ToString());

                // A series with a dot after its first character carries its own document type. For
                // example, "OS.A" gives sTipoDoc "OS" and sSerie "A". A dot at index 0 is not
                // treated as a separator, so the whole value stays the series.
                if (sSerie.IndexOf(".") > 0)
                {
                    sTipoDoc = sSerie.Substring(0, sSerie.IndexOf("."));
                    sSerie = sSerie.Substring(sSerie.IndexOf(".") + 1, sSerie.Length - (sSerie.IndexOf(".") + 1));
                }

                //Alterado para validar se problemas no download no servidor afetam a criacao do processo 2015/06/08
                string sProcID = "";
                // Every ERP write below, for all equipment rows, runs inside this one transaction.
                // It is committed only after the last equipment row has been processed.
                PrimaveraApp.IniciaTransaccao();
                transacao= true;

                // A null equipment array aborts the whole service through the else branch. An
                // empty array passes this check, runs no loop iterations and commits an empty
                // transaction.
                if (dtSEQ != null)
                {
                    #region
                    // The closed-state code is read once and reused by both state switches. When
                    // it is empty, closed processes get Estado "0" instead.
                    string sSysProcFecho = cDatabase.pGetParValue("CFGFieldCodEstConcluido");

                    foreach (DataRow drSEQ in dtSEQ)
                    {
                        //to caso de ser anulado no to pc
                        bool atualizaCabec = true;
                        bool criaRelCliEqp = false;

                        // When SRVANU is "S" and the process does not yet exist in the ERP, this
                        // equipment row is skipped entirely. Nothing is created for it: no
                        // equipment, process, attachments or interventions.
                        if ((dtSRV["SRVANU"].ToString() == "S") && !PrimaveraApp.ServicosTecnicos.Processos.Existe(sFilial, sTipoDoc, sSerie, iNumDoc))
                        {
                        }
                        else
                        {
                            // Both flags are reset for every equipment row, so a decision made for
                            // one equipment row does not leak into the next.
                            atualizaCabec = true;
                            criaRelCliEqp = false;
                            // An existing equipment code is opened for editing. An unknown code
                            // gets a new object with a fresh GUID, and only that new-object case
                            // fills the client and installation fields further down.
                            if (PrimaveraApp.ServicosTecnicos.Objectos.Existe(drSEQ["SEQEQP"].ToString()))
                            {
                                myEquip = PrimaveraApp.ServicosTecnicos.Objectos.Edita(drSEQ["SEQEQP"].ToString());
                                /*ya necesitamos el bloqueo*/
                                myEquip.ID = myEquip.ID;

                                // With CFGNaoAlteraCabecalhoServico set to "1", existing equipment
                                // is left untouched, although it was still opened for editing. New
                                // equipment is still filled in and saved.
                                if (cDatabase.pGetParValue("CFGNaoAlteraCabecalhoServico") == "1")
                                {
                                    atualizaCabec = false;
                                }

                            }
                            else
                            {
                                myEquip = new StpBE100.StpBEObjecto();
                                myEquip.ID = PrimaveraApp.DSO.Plat.FuncoesGlobais.CriaGuid(true);
                                myEquip.Objecto = drSEQ["SEQEQP"].ToString();
                                criaRelCliEqp = true;
                            }

                            if (atualizaCabec)
                            {
                                myEquip.Descricao = drSEQ["SEQEDS"].ToString();

                                string sNumSerie = myEquip.NumSerie;
                                // The serial number is overwritten only when the terminal sent a
                                // real value. Here "N" and empty both mean no serial, and a value
                                // equal to the current one is not written again.
                                if (drSEQ["SEQESN"].ToString() != "N" && drSEQ["SEQESN"].ToString() != "" && sNumSerie != drSEQ["SEQESN"].ToString())
                                {
                                    myEquip.NumSerie = drSEQ["SEQESN"].ToString();
                                }


                                if (drSEQ["SEQUDS"].ToString() != "")
                                {
                                    myEquip.UltimaManut = cConversions.sysLORREVEXDateToDateTime(drSEQ["SEQUDS"].ToString());
                                }

                                if (drSEQ["SEQNDS"].ToString() != "")
                                {
                                    myEquip.ProximaManut = cConversions.sysLORREVEXDateToDateTime(drSEQ["SEQNDS"].ToString());
                                }
                                // Client, installation date, contact, address and locality are set
                                // only on equipment created in this call. Equipment that already
                                // exists keeps its installation data.
                                if (criaRelCliEqp)
                                {
                                    myEquip.Cliente = dtSRV["SRVCLI"].ToString();

                                    if (drSEQ["SEQEDI"].ToString() != "")
                                    {
                                        myEquip.InstData = cConversions.sysLORREVEXDateToDateTime(drSEQ["SEQEDI"].ToString());
                                    }

                                    myEquip.InstContacto = dtSRV["SRVCNM"].ToString();
                                    myEquip.InstMorada = dtSRV["SRVMOR"].ToString();
                                    myEquip.InstLocal = dtSRV["SRVLOC"].ToString();

                                    // Postal codes longer than 9 characters are cut to their
                                    // leftmost 8. Codes of 9 characters or fewer are copied
                                    // unchanged.
                                    if (dtSRV["SRVCPT"].ToString().Length > 9)
                                    {
                                        myEquip.InstCPostal = cStrings.sysLeft(dtSRV["SRVCPT"].ToString(), 8);
                                    }
                                    else
                                    {
                                        myEquip.InstCPostal = dtSRV["SRVCPT"].ToString();
                                    }

                                    if (dtSRV["SRVCTL"].ToString() != "")
                                    {
                                        myEquip.InstTelefone = dtSRV["SRVCTL"].ToString();
                                    }
                                    else
                                    {
                                        myEquip.InstTelefone = dtSRV["SRVCTL"].ToString();
                                    }
                                }
                                // The installing technician is set from the current salesman
                                // whenever the equipment is updated, whether the equipment is new
                                // or existing.
                                myEquip.InstTecnico = drCurrentSalesman["USRTecnico"].ToString();

                                if (drSEQ["SEQNDS"].ToString() != "")
                                {
                                    myEquip.ProximaManut = cConversions.sysLORREVEXDateToDateTime(drSEQ["SEQNDS"].ToString());
                                }

                                if (drSEQ["SEQUDS"].ToString() != "")
                                {
                                    myEquip.UltimaManut = cConversions.sysLORREVEXDateToDateTime(drSEQ["SEQUDS"].ToString());
                                }

                                StdBE100.StdBECampos CamposUtilEquip = new StdBE100.StdBECampos();
                                StdBE100.StdBECampos CamposUtilDefEquip = myEquip.CamposUtil;

                                // The "SEQ" prefix selects this row's user-defined columns. The
                                // user fields are replaced only when the call returns true and
                                // collected at least one field; otherwise the equipment keeps the
                                // CamposUtil it already had.
                                if (PreencheCamposUtilizador(drSEQ, ref CamposUtilEquip, ref CamposUtilDefEquip, myEquip, myEquip.GetType().GetProperties(), "SEQ", srv_database, sLORREVEXProductVersion, out sMsg))
                                {
                                    if (CamposUtilEquip.NumItens > 0)
                                    {
                                        myEquip.CamposUtil = CamposUtilEquip;
                                    }
                                }

                                // The helper can report an error through sMsg even when its return
                                // value is ignored, so sMsg is checked on its own.
                                if (sMsg != "") { throw new Exception(sMsg); }

                                // Saves the equipment before the process is built, since a new
                                // process takes myEquip.ID as its ObjectoID.
                                PrimaveraApp.ServicosTecnicos.Objectos.Actualiza(myEquip);
                            }

                            // Reset so the equipment-level setting does not decide whether the
                            // process header is updated. That flag is evaluated again for the
                            // process.
                            atualizaCabec = true;
                            if (PrimaveraApp.ServicosTecnicos.Processos.Existe(sFilial, sTipoDoc, sSerie, iNumDoc))
                            {
                                // The process is opened by a composite key of type, branch, series
                                // and number joined with "/". For example, type "SRVC", series "A"
                                // and number 15 give "SRVC/<branch>/A/15".
                                myProc = PrimaveraApp.ServicosTecnicos.Processos.EditaCodigo(sTipoDoc + "/" + sFilial + "/" + sSerie + "/" + iNumDoc.ToString());
                                // sProcID is kept for the attachment and intervention lookups
                                // further down, which are keyed by process ID.
                                sProcID = myProc.ID;

                                if (cDatabase.pGetParValue("CFGNaoAlteraCabecalhoServico") == "1")
                                {
                                    atualizaCabec = false;
                                }
                            }
                            else
                            {
                                // A new process gets a fresh GUID and its section, origin and
                                // priority from the module parameters. It is linked to the
                                // equipment just saved, and its technician is the current
                                // salesman.
                                myProc = new StpBE100.StpBEProcesso();
                                myProc.ID = PrimaveraApp.DSO.Plat.FuncoesGlobais.CriaGuid(true);
                                myProc.Filial = sFilial;

                                myProc.ObjectoID = myEquip.ID.ToString();
                                myProc.TipoDoc = sTipoDoc;

                                myProc.Seccao = parconfig.SeccaoPorDefeito;
                                myProc.Serie = sSerie;
                                myProc.NumProcesso = iNumDoc;

                                myProc.Origem = parconfig.OrigemPorDefeito;
                                myProc.Prioridade = parconfig.PrioridadePorDefeito;
                                myProc.Tecnico = drCurrentSalesman["USRTecnico"].ToString();

                                sProcID = myProc.ID;
                            }
                            // When the header may be changed, it is rebuilt from the terminal
                            // data. Otherwise only closing data, state and report are applied in
                            // the else branch.
                            if (atualizaCabec)
                            {
                                // The process is relinked, and the equipment description copied,
                                // only when it points at a different equipment object.
                                if (myProc.ObjectoID != myEquip.ID)
                                {
                                    myProc.ObjectoID = myEquip.ID;
                                    myProc.DescricaoObjecto = myEquip.Descricao;
                                }
                                myProc.Cliente = dtSRV["SRVCLI"].ToString();

                                // An empty SRVSTP falls back to the module's default problem type.
                                if (dtSRV["SRVSTP"].ToString() != "")
                                {
                                    myProc.TipoProcesso = dtSRV["SRVSTP"].ToString();
                                }
                                else
                                {
                                    myProc.TipoProcesso = parconfig.ProblemaPorDefeito;
                                }

                                //Abertura original
                                string sDataHoraRecolha;
                                // The pickup date and time are joined and padded as described
                                // below. They give the opening time when no separate start date
                                // was sent.
                                sDataHoraRecolha = dtSRV["SRVDTR"].ToString() + dtSRV["SRVHRR"].ToString();

                                // Date plus time is padded with trailing zeros until it has more
                                // than 14 characters. For example "20150608" + "0930" (12 chars)
                                // becomes "201506080930000"-style 15 characters, so short times
                                // get zero seconds.
                                for (; sDataHoraRecolha.Length <= 14; sDataHoraRecolha += "0") { }

                                // An empty start date, or the value "19000101", counts as no start
                                // date. Otherwise the opening is set one minute before the
                                // converted start, so a start of 09:30 opens at 09:29.
                                if (dtSRV["SRVDTI"].ToString() != "" && dtSRV["SRVDTI"].ToString() != "19000101")
                                {
                                    string sDataHoraIni;
                                    sDataHoraIni = dtSRV["SRVDTI"].ToString() + dtSRV["SRVHRI"].ToString();

                                    for (; sDataHoraIni.Length <= 14; sDataHoraIni += "0") { }
                                    myProc.DataHoraAbertura = cConversions.sysLORREVEXDateTimeToDateTime(sDataHoraIni).AddMinutes(-1);
                                }
                                else
                                {
                                    myProc.DataHoraAbertura = cConversions.sysLORREVEXDateTimeToDateTime(sDataHoraRecolha);
                                }

                                BasBE100.BasBECliente myCli = PrimaveraApp.Base.Clientes.Edita(myProc.Cliente);

                                // The expected end comes from the module's time rules for this
                                // client, equipment, problem type, priority and client zone. The
                                // result is turned into a string and parsed back with the date
                                // converter.
                                myProc.DataHoraFimPrevista = cConversions.sysLORREVEXDateToDateTime(PrimaveraApp.ServicosTecnicos.Regras.TempoPrevisto(myProc.Cliente, parconfig.OrigemPorDefeito, myEquip.Marca, myEquip.Modelo, myEquip.NumSerie, myProc.TipoProcesso, myProc.Prioridade, "C", myCli.Zona, myProc.DataHoraAbertura).ToString());

                                // Keeps the expected end from ever being earlier than the opening.
                                // If the rules give an earlier time, the end is set equal to the
                                // opening.
                                if (myProc.DataHoraFimPrevista < myProc.DataHoraAbertura)
                                {
                                    myProc.DataHoraFimPrevista = myProc.DataHoraAbertura;
                                }

                                // A closing time is written only when the status is "F" and a
                                // closing date exists. It reuses the sDataHoraRecolha variable
                                // with the same zero padding.
                                if (dtSRV["SRVDTF"].ToString() != "" && dtSRV["SRVSTS"].ToString() == "F")
                                {
                                    sDataHoraRecolha = dtSRV["SRVDTF"].ToString() + dtSRV["SRVHRF"].ToString();
                                    for (; sDataHoraRecolha.Length <= 14; sDataHoraRecolha += "0") { }
                                    myProc.DataHoraFecho = cConversions.sysLORREVEXDateTimeToDateTime(sDataHoraRecolha);
                                }

                                myProc.DescricaoProblema = dtSRV["SRVDPB"].ToString();
                                // Maps terminal status to ERP state. With status "F", Fechado is
                                // set to true only when no closed-state code is configured; with a
                                // code, only Estado changes. Status "P" and "A" mark the process
                                // open, and any other status leaves Estado and Fechado as they
                                // were.
                                switch (dtSRV["SRVSTS"].ToString())
                                {
                                    case "F": //Fechado
                                        if (sSysProcFecho == "")
                                        {
                                            myProc.Estado = "0";
                                            myProc.Fechado = true;
                                        }
                                        else
                                        {
                                            myProc.Estado = sSysProcFecho;
                                        }
                                        break;
                                    case "P":
                                        string sEstadoNaoAtend;
                                        sEstadoNaoAtend = dtSRV["SRVSNA"].ToString();
                                        // An empty SRVSNA falls back to the configured
                                        // pending-state code.
                                        if (sEstadoNaoAtend == null || sEstadoNaoAtend == "")
                                        {
                                            sEstadoNaoAtend = cDatabase.pGetParValue("CFGFieldCodEstPendente");
                                        }

                                        myProc.Estado = sEstadoNaoAtend;
                                        myProc.Fechado = false;
                                        break;
                                    case "A":
                                        myProc.Estado = cDatabase.pGetParValue("CFGFieldCodEstAberto");
                                        myProc.Fechado = false;
                                        break;
                                    default:
                                        break;
                                }

                                // An empty report does not clear the process's existing
                                // observations.
                                if (dtSRV["SRVRPT"].ToString() != "")
                                {
                                    myProc.Observacoes = dtSRV["SRVRPT"].ToString();
                                }

                                StdBE100.StdBECampos CamposUtilProc = new StdBE100.StdBECampos();
                                StdBE100.StdBECampos CamposUtilDefProc = myProc.CamposUtil;

                                // Same user-field handling as for equipment, with the "SRV" prefix
                                // and the header row as the source.
                                if (PreencheCamposUtilizador(dtSRV, ref CamposUtilProc, ref CamposUtilDefProc, myProc, myProc.GetType().GetProperties(), "SRV", srv_database, sLORREVEXProductVersion, out sMsg))
                                {
                                    if (CamposUtilProc.NumItens > 0)
                                    {
                                        myProc.CamposUtil = CamposUtilProc;
                                    }
                                }

                                if (sMsg != "") { throw new Exception(sMsg); }
                            }
                            else
                            {
                                // Header changes are blocked here, so only closing data is
                                // applied. The close time and state are applied for "F" and "P".
                                // Status "A" and others leave the state unchanged, and the report
                                // is copied only when closed.
                                if (dtSRV["SRVDTF"].ToString() != "" && dtSRV["SRVSTS"].ToString() == "F")
                                {
                                    string sDataHoraFecho;
                                    sDataHoraFecho = dtSRV["SRVDTF"].ToString() + dtSRV["SRVHRF"].ToString();
                                    for (; sDataHoraFecho.Length <= 14; sDataHoraFecho += "0") { }
                                    myProc.DataHoraFecho = cConversions.sysLORREVEXDateTimeToDateTime(sDataHoraFecho);
                                }

                                switch (dtSRV["SRVSTS"].ToString())
                                {
                                    case "F": //Fechado
                                        // Unlike the header branch, this path sets Fechado to true
                                        // even when a closed-state code is configured.
                                        myProc.Estado = sSysProcFecho == "" ? "0" : sSysProcFecho;
                                        myProc.Fechado = true;
                                        break;
                                    case "P":
                                        string sEstadoNaoAtend;
                                        sEstadoNaoAtend = dtSRV["SRVSNA"].ToString();
                                        if (sEstadoNaoAtend == null || sEstadoNaoAtend == "")
                                        {
                                            sEstadoNaoAtend = cDatabase.pGetParValue("CFGFieldCodEstPendente");
                                        }

                                        myProc.Estado = sEstadoNaoAtend;
                                        myProc.Fechado = false;
                                        break;
                                }

                                if (dtSRV["SRVRPT"].ToString() != "" && dtSRV["SRVSTS"].ToString() == "F")
                                {
                                    myProc.Observacoes = dtSRV["SRVRPT"].ToString();
                                }
                            }
                            // The process is saved whether or not its header was rebuilt, so
                            // closing changes from the else branch are persisted too.
                            PrimaveraApp.ServicosTecnicos.Processos.Actualiza(myProc);

                            //ANEXOS

                            StpBE100.StpBEAnexo myAttach = null;
                            StpBE100.StpBEAnexos myAttachs = null;

                            string sInfoFileName;
                            string[] sArrFileList;

                            sInfoFileName = dtSRV["SRVEXR"].ToString() + "_" + dtSRV["SRVSER"].ToString() + "_" + dtSRV["SRVNDC"].ToString() + "_*";

                            // Files are searched in the terminal's ToPC folder, with the terminal
                            // number zero-padded to four digits. Terminal 7 gives "TR0007".
                            sArrFileList = Directory.GetFiles(cDatabase.SyncroPath + "\\TR" + iTerminal.ToString("D4") + "\\ToPC\\", sInfoFileName);

                            if (sArrFileList.Length > 0)
                            {
                                foreach (string item in sArrFileList)
                                {
                                    string sNumLinha;
                                    // Finds the name pattern without its "*" in the full path and
                                    // drops that prefix. It then cuts at the first dot, leaving
                                    // the line number. A non-numeric result makes int.Parse throw,
                                    // which rolls the whole service back.
                                    sNumLinha = item.Substring(item.IndexOf(sInfoFileName.Substring(0, sInfoFileName.Length - 1)));
                                    sNumLinha = sNumLinha.Substring(sInfoFileName.Length - 1);
                                    sNumLinha = sNumLinha.Substring(0, sNumLinha.IndexOf("."));
                                    // An existing attachment line only gets its file path
                                    // replaced, and the whole attachment collection for the
                                    // process is saved. A missing line is created with today's
                                    // date and the configured ToPC user as login, then saved on
                                    // its own with ActualizaLinha.
                                    if (PrimaveraApp.ServicosTecnicos.Anexos.ExisteProcessoLinha(sProcID, (short)int.Parse(sNumLinha)))
                                    {
                                        myAttachs = PrimaveraApp.ServicosTecnicos.Anexos.Edita(sProcID);
                                        StpBE100.StpBEAnexo TheRightAttach = myAttachs.GetEdita(int.Parse(sNumLinha));
                                        TheRightAttach.Ficheiro = item;
                                        PrimaveraApp.ServicosTecnicos.Anexos.Actualiza(myAttachs, sMsg);
                                    }
                                    else
                                    {
                                        myAttach = new StpBE100.StpBEAnexo();
                                        myAttach.Data = DateTime.Now.Date.ToString();

                                        myAttach.Ficheiro = item;
                                        myAttach.ID = PrimaveraApp.DSO.Plat.FuncoesGlobais.CriaGuid(true);
                                        myAttach.EmModoEdicao = false;
                                        myAttach.NumLinha = (short)int.Parse(sNumLinha);
                                        myAttach.ProcessoID = sProcID;
                                        myAttach.Gravado = false;
                                        myAttach.Login = cDatabase.pGetParValue("CFGToPCUserName");

                                        myAttachs = new StpBE100.StpBEAnexos();
                                        myAttachs.Insere(myAttach);

                                        PrimaveraApp.ServicosTecnicos.Anexos.ActualizaLinha(myAttach);
                                    }
                                }
                            }

                            // Interventions sit inside the equipment loop. With more than one
                            // equipment row, attachments and every intervention row are processed
                            // again for each one, against the same process.
                            if (dtSIT != null)
                            {
                                foreach (DataRow drSIT in dtSIT)
                                {
                                    // An existing intervention keeps its type, technician and
                                    // states. Only when it is not marked Facturado = 1 is it set
                                    // back to active.
                                    if (PrimaveraApp.ServicosTecnicos.Intervencoes.ExisteNumero(sProcID, cConversions.sysStringToInt(drSIT["SITLIN"].ToString())))
                                    {
                                        myInterv = PrimaveraApp.ServicosTecnicos.Intervencoes.EditaNumero(sProcID, cConversions.sysStringToInt(drSIT["SITLIN"].ToString()));

                                        if (myInterv.Facturado != 1)
                                        {
                                            myInterv.EstadoRegisto = StdBE100.StdBETipos.EnumEstadoRegisto.ereActivo;
                                        }
                                    }
                                    else
                                    {
                                        myInterv = new StpBE100.StpBEIntervencao();
                                        myInterv.ID = PrimaveraApp.DSO.Plat.FuncoesGlobais.CriaGuid(true);

                                        // Field 6 of SITACL holds the intervention type. When
                                        // empty, the configured default type code is used.
                                        string sTipoIntervencao = cStrings.sysExtractString(drSIT["SITACL"].ToString(), 6, cStrings.sMSSSEPACL);

                                        if (sTipoIntervencao != "")
                                        {
                                            myInterv.TipoIntervencao = sTipoIntervencao;
                                        }
                                        else
                                        {
                                            myInterv.TipoIntervencao = cDatabase.pGetParValue("CFGFieldCodTipoIntervencao");
                                        }

                                        //USR00 do ToPC
                                        if (cStrings.sysExtractString(drSIT["SITACL"].ToString(), 2, cStrings.sMSSSEPACL) != "")
                                        {
                                            if (cDatabase.sUser.ToUpper() != cStrings.sysExtractString(drSIT["SITACL"].ToString(), 2, cStrings.sMSSSEPACL).ToUpper())
                                            {
                                                // Looks up the technician linked to another user.
                                                // Single quotes in the name are doubled so it fits
                                                // inside the SQL literal.
                                                DataTable dt_check = cDatabase.BO_RunQryWithResult("SELECT USRTecnico FROM BOERPMSUSR WHERE USRUSR = '" + cStrings.sysExtractString(drSIT["SITACL"].ToString(), 2, cStrings.sMSSSEPACL).Replace("'", "''") + "'", out sMsg);

                                                if (sMsg != "") { throw new Exception(sMsg); }

                                                // An unknown user aborts the whole service, and its
                                                // transaction is rolled back.
                                                if (dt_check == null || (dt_check != null && dt_check.Rows.Count == 0))
                                                {
                                                    throw new Exception("Utilizador " + cStrings.sysExtractString(drSIT["SITACL"].ToString(), 2, cStrings.sMSSSEPACL) + " não encontrado");
                                                }
                                                else
                                                {
                                                    myInterv.Tecnico = dt_check.Rows[0][0].ToString();
                                                }

                                            }
                                            else
                                            {
                                                myInterv.Tecnico = drCurrentSalesman["USRTecnico"].ToString();
                                            }
                                        }
                                        else
                                        {
                                            myInterv.Tecnico = drCurrentSalesman["USRTecnico"].ToString();
                                        }

                                        // A new intervention with an end date is stored with state
                                        // "0". Without an end date it gets the pending-state code,
                                        // and its previous state is always the open-state code.
                                        myInterv.EstadoAnt = cDatabase.pGetParValue("CFGFieldCodEstAberto");
                                        if (drSIT["SITDTF"].ToString() != "")
                                        {
                                            myInterv.Estado = "0";
                                        }
                                        else
                                        {
                                            myInterv.Estado = cDatabase.pGetParValue("CFGFieldCodEstPendente");
                                        }
                                        myInterv.Seccao = parconfig.SeccaoPorDefeito;
                                    }
                                    // Process link and number are set on both new and existing
                                    // interventions, so an edited intervention is also re-pointed
                                    // at the current process.
                                    myInterv.ProcessoID = myProc.ID;
                                    myInterv.NumIntervencao = cConversions.sysStringToInt(drSIT["SITLIN"].ToString());

                                    // A four-character time such as "0930" gets "00" seconds
                                    // appended. Times of any other length are passed to the
                                    // converter unchanged.
                                    if (drSIT["SITHRI"].ToString().Length == 4)
                                    {
                                        myInterv.DataHoraInicio = cConversions.sysLORREVEXDateTimeToDateTime(drSIT["SITDTI"].ToString() + drSIT["SITHRI"].ToString() + "00");
                                    }
                                    else
                                    {
                                        myInterv.DataHoraInicio = cConversions.sysLORREVEXDateTimeToDateTime(drSIT["SITDTI"].ToString() + drSIT["SITHRI"].ToString());
                                    }

                                    // An open intervention with no end date gets an end 90 days
                                    // after its start.
                                    if (drSIT["SITDTF"].ToString() == "")
                                    {
                                        myInterv.DataHoraFim = myInterv.DataHoraInicio.AddDays(90);
                                    }
                                    else
                                    {
                                        if (drSIT["SITHRF"].ToString().Length == 4)
                                        {
                                            myInterv.DataHoraFim = cConversions.sysLORREVEXDateTimeToDateTime(drSIT["SITDTF"].ToString() + drSIT["SITHRF"].ToString() + "00");
                                        }
                                        else
                                        {
                                            myInterv.DataHoraFim = cConversions.sysLORREVEXDateTimeToDateTime(drSIT["SITDTF"].ToString() + drSIT["SITHRF"].ToString());
                                        }
                                    }

                                    string sDescrResposta = "";
                                    if (drSIT["SITRLI"].ToString() != "")
                                    {
                                        sDescrResposta = drSIT["SITRLI"].ToString();
                                    }

                                    myInterv.DescricaoResposta = sDescrResposta;

                                    // Fields 9 and 10 of SITACL give planned and real duration in
                                    // minutes. Empty fields leave the existing values, and
                                    // non-numeric text makes int.Parse throw.
                                    if (cStrings.sysExtractString(drSIT["SITACL"].ToString(), 9, cStrings.sMSSSEPACL) != "")
                                    {
                                        myInterv.Duracao = (short)int.Parse(cStrings.sysExtractString(drSIT["SITACL"].ToString(), 9, cStrings.sMSSSEPACL));
                                    }
                                    if (cStrings.sysExtractString(drSIT["SITACL"].ToString(), 10, cStrings.sMSSSEPACL) != "")
                                    {
                                        myInterv.DuracaoReal = (short)int.Parse(cStrings.sysExtractString((drSIT["SITACL"].ToString()), 10, cStrings.sMSSSEPACL));
                                    }

                                    // Intervention amounts are set in the company's base currency
                                    // with an exchange rate of 1.
                                    myInterv.Moeda = PrimaveraApp.Contexto.MoedaBase;
                                    myInterv.MoedaDaUEM = true;
                                    myInterv.Cambio = 1;

                                    StdBE100.StdBECampos CamposUtilInterv;
                                    StdBE100.StdBECampos CamposUtilDefInterv;

                                    CamposUtilInterv = new StdBE100.StdBECampos();
                                    CamposUtilDefInterv = myInterv.CamposUtil;

                                    if (PreencheCamposUtilizador(drSIT, ref CamposUtilInterv, ref CamposUtilDefInterv, myInterv, myInterv.GetType().GetProperties(), "SIT", srv_database, sLORREVEXProductVersion, out sMsg))
                                    {
                                        if (CamposUtilInterv.NumItens > 0)
                                        {
                                            myInterv.CamposUtil = CamposUtilInterv;
                                        }
                                    }

                                    if (sMsg != "") { throw new Exception(sMsg); }

                                    // The count of material lines the intervention already has
                                    // decides which terminal lines are inserted and which only get
                                    // a billing state update.
                                    int iLinhasMat = myInterv.ArtigosIntervencao.NumItens;
                                    string sWarehouse = cStrings.sysExtractString(drCurrentSalesman["USRACL"].ToString(), 4, cStrings.sMSSSEPACL);
                                    string sLocation = cStrings.sysExtractString(drCurrentSalesman["USRACL"].ToString(), 4, cStrings.sMSSSEPACL);
                                    // Template for DataTable.Select, with the table prefix in {0}.
                                    // The LEQ value is left unquoted, so it is compared as a
                                    // number to the intervention line SITLIN.
                                    string sFilt = "{0}EXR = '{1}' AND {0}SER = '{2}' AND {0}NDC = '{3}' AND {0}LEQ = {4}";

                                    DataRow[] drSMTLines = null;
                                    if (dtSMT != null)
                                    {
                                        drSMTLines = dtSMT.Select(string.Format(sFilt, "SMT", drSIT["SITEXR"].ToString(), drSIT["SITSER"].ToString(), drSIT["SITNDC"].ToString(), drSIT["SITLIN"].ToString()));
                                    }

                                    int iNumLinhaMat;
                                    if (drSMTLines != null)
                                    {
                                        // Counts the matching material rows in the order Select
                                        // returns them. That position is used both as the new line
                                        // number and to address existing lines.
                                        iNumLinhaMat = 0;
                                        foreach (DataRow drSMT in drSMTLines)
                                        {
                                            iNumLinhaMat = iNumLinhaMat + 1;
                                            // Billing state precedence: field 1 of SMTACL equal to
                                            // "S" gives Facturado. Otherwise line type "O" gives
                                            // ExtraGarantiaCliente, and "B" gives Garantia when
                                            // CFGPRIBonusComoGarantia is "1" and EmAberto when it
                                            // is not. Every other case gives EmAberto.
                                            if (cStrings.sysExtractString(drSMT["SMTACL"].ToString(), 1, cStrings.sMSSSEPACL) == "S") { myFact = StpBE100.StpBETipos.StpEstadoFacturacaoLinha.Facturado; }
                                            else if (drSMT["SMTTPL"].ToString() == "O") { myFact = StpBE100.StpBETipos.StpEstadoFacturacaoLinha.ExtraGarantiaCliente; }
                                            else if (drSMT["SMTTPL"].ToString() == "B") { if (cDatabase.pGetParValue("CFGPRIBonusComoGarantia") == "1") { myFact = StpBE100.StpBETipos.StpEstadoFacturacaoLinha.Garantia; } else { myFact = StpBE100.StpBETipos.StpEstadoFacturacaoLinha.EmAberto; } }
                                            else { myFact = StpBE100.StpBETipos.StpEstadoFacturacaoLinha.EmAberto; }

                                            // iNumLinhaMat is the line's position within this
                                            // intervention's materials. For example, with 2
                                            // existing lines, the third terminal line is inserted
                                            // as line 3.
                                            if (iNumLinhaMat > iLinhasMat)
                                            {
                                                // Description and line type come from the article
                                                // record. Unit, quantity, price and discount come
                                                // from the terminal row, and double.Parse reads them
                                                // with the current culture.
                                                StpBE100.StpBEArtigoIntervencao myMat = new StpBE100.StpBEArtigoIntervencao();

                                                BasBE100.BasBEArtigo myArt = PrimaveraApp.Base.Artigos.Edita(drSMT["SMTART"].ToString());

                                                myMat.NumLinha = (short)iNumLinhaMat;
                                                myMat.TipoLinha = myArt.TipoArtigo;
                                                myMat.Artigo = drSMT["SMTART"].ToString();
                                                myMat.Descricao = myArt.Descricao;
                                                myMat.Unidade = drSMT["SMTUN2"].ToString();
                                                myMat.QtdeCliente = double.Parse(drSMT["SMTQT2"].ToString());
                                                myMat.PrecoCliente = double.Parse(drSMT["SMTPUN"].ToString());
                                                myMat.DescontoCliente = double.Parse(drSMT["SMTTD1"].ToString());

                                                double dblHoraCosto = 0;
                                                // The intervention technician's hourly cost is read
                                                // for every new line. It is only used when the
                                                // article is the base service of the intervention
                                                // type.
                                                dblHoraCosto = PrimaveraApp.ServicosTecnicos.Tecnicos.Edita(myInterv.Tecnico).HoraCusto;
                                                double dblPreCus = 0;
                                                // CFGPriPreCusServicos "2" selects the standard cost
                                                // and "3" the last cost. Any other value, including
                                                // empty, selects the average cost.
                                                switch (cDatabase.pGetParValue("CFGPriPreCusServicos"))
                                                {
                                                    case "2": //Padrao
                                                        dblPreCus = myArt.PCPadrao;
                                                        break;
                                                    case "3": //Ultimo
                                                        dblPreCus = myArt.PCUltimo;
                                                        break;
                                                    default: //Medio
                                                        dblPreCus = myArt.PCMedio;
                                                        break;
                                                }

                                                StpBE100.StpBETipoIntervencao myTI;
                                                myTI = PrimaveraApp.ServicosTecnicos.TiposIntervencao.Edita(myInterv.TipoIntervencao);

                                                // For the base service article, cost quantity is
                                                // real duration in hours rounded to 2 decimals, so
                                                // 90 minutes gives 1.5 and 50 minutes gives 0.83.
                                                // The technician's hourly cost is used when
                                                // positive; otherwise the article cost is. Other
                                                // articles cost the client quantity at the article
                                                // cost.
                                                if (myMat.Artigo == myTI.ServicoBase)
                                                {
                                                    myMat.QtdeCusto = Math.Round(myInterv.DuracaoReal / 60.0, 2);

                                                    if (dblHoraCosto > 0)
                                                    {
                                                        myMat.PrecoCusto = dblHoraCosto;
                                                    }
                                                    else
                                                    {
                                                        myMat.PrecoCusto = dblPreCus;
                                                    }
                                                }
                                                else
                                                {
                                                    myMat.QtdeCusto = myMat.QtdeCliente;
                                                    myMat.PrecoCusto = dblPreCus;
                                                }

                                                myMat.Armazem = sWarehouse;
                                                myMat.Localizacao = sLocation;
                                                myMat.EstadoFacturacao = myFact;
                                                // The material line's GUID is set before its serial
                                                // lines are built, since each serial line stores it
                                                // as ArtigoIntervencaoID.
                                                myMat.ID = PrimaveraApp.DSO.Plat.FuncoesGlobais.CriaGuid(true);
                                                myMat.IntervencaoID = myInterv.ID;

                                                StdBE100.StdBECampos CamposUtilMat;
                                                StdBE100.StdBECampos CamposUtilDefMat;

                                                CamposUtilMat = new StdBE100.StdBECampos();
                                                CamposUtilDefMat = myMat.CamposUtil;

                                                // Same user-field handling with the "SMT" prefix,
                                                // applied to the new material line.
                                                if (PreencheCamposUtilizador(drSMT, ref CamposUtilMat, ref CamposUtilDefMat, myMat, myMat.GetType().GetProperties(), "SMT", srv_database, sLORREVEXProductVersion, out sMsg))
                                                {
                                                    if (CamposUtilMat.NumItens > 0)
                                                    {
                                                        myMat.CamposUtil = CamposUtilMat;
                                                    }
                                                }

                                                if (sMsg != "") { throw new Exception(sMsg); }

                                                // Serial/lot rows are matched to one material line
                                                // by adding the LIN column to the material filter.
                                                string sFilt_SLN = "{0}EXR = '{1}' AND {0}SER = '{2}' AND {0}NDC = '{3}' AND {0}LEQ = {4} AND {0}LIN = {5}";

                                                DataRow[] drSLNLines = null;
                                                if (dtSLN != null)
                                                {
                                                    drSLNLines = dtSLN.Select(string.Format(sFilt_SLN, "SLN", drSMT["SMTEXR"].ToString(), drSMT["SMTSER"].ToString(), drSMT["SMTNDC"].ToString(), drSMT["SMTLEQ"].ToString(), drSMT["SMTLIN"].ToString()));
                                                }

                                                if (drSLNLines != null)
                                                {
                                                    StpBE100.StpBEArtigoIntervNumSerie mySLN = null;

                                                    foreach (DataRow drSLN in drSLNLines)
                                                    {
                                                        // Each row with a serial number becomes a serial
                                                        // entry on the material line. A row with only a lot
                                                        // sets the line's own Lote, so when several such
                                                        // rows exist, the last one read is kept.
                                                        if (drSLN["SLNNSR"].ToString() != "")
                                                        {
                                                            mySLN = new StpBE100.StpBEArtigoIntervNumSerie();

                                                            mySLN.Armazem = myMat.Armazem;
                                                            mySLN.Artigo = myMat.Artigo;
                                                            mySLN.ArtigoIntervencaoID = myMat.ID;
                                                            mySLN.ID = PrimaveraApp.DSO.Plat.FuncoesGlobais.CriaGuid(true);
                                                            mySLN.Lote = drSLN["SLNLOT"].ToString();
                                                            mySLN.NumSerie = drSLN["SLNNSR"].ToString();

                                                            StdBE100.StdBECampos CamposUtilSLN;
                                                            StdBE100.StdBECampos CamposUtilDefSLN;

                                                            CamposUtilSLN = new StdBE100.StdBECampos();
                                                            CamposUtilDefSLN = mySLN.CamposUtil;

                                                            if (PreencheCamposUtilizador(drSLN, ref CamposUtilSLN, ref CamposUtilDefSLN, mySLN, mySLN.GetType().GetProperties(), "SLN", srv_database, sLORREVEXProductVersion, out sMsg))
                                                            {
                                                                if (CamposUtilSLN.NumItens > 0)
                                                                {
                                                                    mySLN.CamposUtil = CamposUtilSLN;
                                                                }
                                                            }

                                                            if (sMsg != "") { throw new Exception(sMsg); }

                                                            myMat.ArtigoIntervNumsSerie.Insere(mySLN);
                                                        }
                                                        else
                                                        {
                                                            myMat.Lote = drSLN["SLNLOT"].ToString();
                                                        }
                                                        mySLN = null;
                                                    }
                                                }

                                                // The new line is added to the intervention and is
                                                // saved with it by Intervencoes.Actualiza below.
                                                myInterv.ArtigosIntervencao.Insere(myMat);

                                                myMat = null;
                                            }
                                            else
                                            {
                                                // For a line that already exists, only the billing
                                                // state is changed, and it is not changed when the
                                                // new state would be Facturado. The line is fetched
                                                // by its position iNumLinhaMat.
                                                if ((myFact != StpBE100.StpBETipos.StpEstadoFacturacaoLinha.Facturado))
                                                {
                                                    myInterv.ArtigosIntervencao.GetEdita(iNumLinhaMat).EstadoFacturacao = myFact;
                                                }
                                            }
                                        }
                                    }

                                    // Saves the intervention with its new and updated material
                                    // lines inside the open transaction.
                                    PrimaveraApp.ServicosTecnicos.Intervencoes.Actualiza(myInterv, "");
                                }
                            }
                        }
                    }
                    // The commit happens only after every equipment row and its nested work
                    // succeeded. Any exception before this point skips it and leads to rollback.
                    PrimaveraApp.TerminaTransaccao();
                    
                    #endregion
                }
                else
                {
                    // The transaction is already open at this point, so the catch block rolls it
                    // back before returning the message.
                    throw new Exception("O serviço não tem nenhum equipamento associado!");
                }

                // Cleared again because some calls above that pass sMsg can leave text in it
                // without throwing. Success is reported only by an empty message.
                sMsg = "";
            }
            catch (Exception ex)
            {
                // The exception text becomes the caller's error message, and because it is not
                // empty the method returns false.
                sMsg = ex.Message;

                if(transacao)
                {
                    PrimaveraApp.DesfazTransaccao();
                }
                // Marked closed after the rollback so the flag matches the transaction's state.
                transacao = false;
            }

            // Returns true only when the try block reached its end without an exception.
            return (sMsg == "");
        }
    }
}
