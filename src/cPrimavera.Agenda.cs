/*
 * Turns one agenda row (AGD columns) into an ERP CRM activity inside a single ERP transaction,
 * either by creating a new one or by updating the one keyed by AGDSTP. pAgenda first picks the
 * activity type. Rows flagged AGDPRS "A" get a configured type only when automatic integration is
 * on; otherwise they are skipped and reported as success. The row's text, entity, dates, state and
 * salesman user are copied onto the activity, user fields go through PreencheCamposUtilizador, and
 * Actualiza saves it before the transaction is closed. Any exception rolls back a started
 * transaction and its message becomes the out text, and the method returns true exactly when that
 * text is empty.
 */
using System;
using System.Data; using SQLiteUtils; using ErpBS100;
using MSSDUtils; using MSSDatabase;
using System.Globalization; using StdBE100;
using CrmBE100;
using System.Collections.Generic; using System.Collections;
using System.Threading.Tasks; using static MSSDUtils.cMSSDConstants;
using VndBE100;

namespace SolsaVio
{
	public partial class cPrimavera
	{
		#region "Json Types"
		/// <summary>
		/// Only auto-properties with no logic, so unset numbers stay 0, strings null and bIvaInc
		/// false.
		/// </summary>
		public class linhareferencia
		{
			public int iidx { get; set; }
			public string idLinhaOrigem { get; set; }
			public double dVDesconto { get; set; }
			public double dVDescontoIVA { get; set; }
			public double dVTotalIVA { get; set; }
			public double dTaxaIva { get; set; }
			public string sCodIva { get; set; }
			public bool bIvaInc { get; set; }
		}

		/// <summary>
		/// Likewise a plain holder of line totals and an index; nothing here computes or checks the
		/// values.
		/// </summary>
		public class valoresLinhasVendas
		{
			public double dDescontoComercial { get; set; }
			public double dPrecoLiquido { get; set; }
			public double dPrecUnit { get; set; }
			public double dTotalDA { get; set; }
			public double dTotalDC { get; set; }
			public double dTotalIliquido { get; set; }
			public double dTotalIva { get; set; }
			public double dTotalDF { get; set; }
			public double dTotalECOTaxa { get; set; }
			public double dTotalIEC { get; set; }
			public double dValorIEC { get; set; }
			public double dBaseIncidencia { get; set; }
			public double dBaseCalculoIncidencia { get; set; }
			public double dECOTAXA { get; set; }
			public int iIndice { get; set; }
		}
		#endregion

		#region "ACT"
		// ==============================================================================================================
		// Actividades
		// ==============================================================================================================
		public static bool pAgenda(System.Data.DataRow dtAGD, System.Data.DataRow drCurrentSalesman, cSQLiteDatabase srv_database, string sMSSProductVersion, out string sMsg)
		{
			sMsg = "";
			// Records whether IniciaTransaccao ran, so the catch calls DesfazTransaccao only for a
			// transaction that is actually open.
			bool lTransactionStarted = false;
			try
			{
				CrmBEActividade objActividade = new CrmBEActividade();
				CrmBETipoActividade objTipoActividade = new CrmBETipoActividade();

				// Verifica se o Tipo de Actividade Foi preenchido Caso contrário fica este por defeito
				string sTipoActividade = "";
				// When this ends false the whole write block is skipped, sMsg stays empty and the
				// method returns true, so a row left for manual integration counts as handled, not
				// failed.
				bool lUpdateAGD = true;
				if (dtAGD["AGDPRS"].ToString() == "A")
				{
					// Both conditions must hold: the flag must equal "1" and the type code must be
					// non-empty. That code then replaces AGDTIP as the activity type.
					if (MSSDatabase.cDatabase.pGetParValue("CFGIntegraAGDAuto ") == "1" && MSSDatabase.cDatabase.pGetParValue("CFGAGDAutoERPCode") != "")
					{
						// Caso a actividade esteja no SGC e tenha ficado paraa integração Automatica	
						sTipoActividade = MSSDatabase.cDatabase.pGetParValue("CFGAGDAutoERPCode");
					}
					else
					{
						// Caso a actividade esteja no SGC mas ficou paraa integração Manual
						lUpdateAGD = false;
					}
				}
				else
				{
					// E actividade esteje no erp
					sTipoActividade = dtAGD["AGDTIP"].ToString();
				}

				if (lUpdateAGD)
				{
					// The transaction opens before any CRM read or write, so either path is
					// committed or undone as one unit.
					PrimaveraApp.IniciaTransaccao();
					lTransactionStarted = true;

					// Verifica se Agenda vem de um Documento
					if (cStrings.sysExtractString(dtAGD["AGDACL"].ToString(), 2, cStrings.sMSSSEPACL) == "A")
					{
						// A second AGDACL field equal to "A" selects creation of a new activity;
						// any other value takes the else branch, which loads the existing one by
						// AGDSTP.
						objActividade.EmModoEdicao = false;

						// Propriedades de Defeito
						objActividade.Prioridade = "1";
						objActividade.Estado = "0";

						//Preenche restantes propriedades
						objTipoActividade = PrimaveraApp.CRM.TiposActividade.Edita(sTipoActividade);

						// An unknown type code gives null here, and the activity keeps no type ID
						// instead of failing.
						if (objTipoActividade != null)
						{
							objActividade.IDTipoActividade = objTipoActividade.ID;
						}

						objActividade.Resumo = dtAGD["AGDDSC"].ToString();
						// The creation date is read from the 14 characters that sysMiddle takes
						// from AGDSTP at position 4.
						objActividade.DataCriacao = cConversions.sysMSSDateTimeToDateTime(cStrings.sysMiddle(dtAGD["AGDSTP"].ToString(), 4, 14));

						if (dtAGD["AGDCLI"].ToString() != "")
						{
							// Defaults to a client entity. Only when the fifth AGDACL field is "P"
							// does it become "X", with a leading "P." in any case removed, e.g.
							// "p.123" becomes "123".
							objActividade.TipoEntidadePrincipal = "C";
							String sTipo = cStrings.sysExtractString(dtAGD["AGDACL"].ToString(), 5, cStrings.sMSSSEPACL);
							String sEntidadePrincipal = dtAGD["AGDCLI"].ToString();
							if (sTipo != "P")
							{
								objActividade.TipoEntidadePrincipal = "C";
							}
							else
							{
								objActividade.TipoEntidadePrincipal = "X";
								if (sEntidadePrincipal.Substring(0, 2).ToUpper() == "P.") sEntidadePrincipal = sEntidadePrincipal.Substring(2, sEntidadePrincipal.Length - 2);
							}
							objActividade.EntidadePrincipal = sEntidadePrincipal;
						}

						// Date and hour strings are concatenated before conversion; with no hour,
						// only the date is converted.
						if (dtAGD["AGDDTI"].ToString() != "")
						{
							DateTime dDataInicio;

							if (dtAGD["AGDHRI"].ToString() != "")
							{
								dDataInicio = cConversions.sysMSSDateTimeToDateTime(dtAGD["AGDDTI"].ToString() + dtAGD["AGDHRI"].ToString());
							}
							else
							{
								dDataInicio = cConversions.sysMSSDateToDateTime(dtAGD["AGDDTI"].ToString());
							}
							objActividade.DataInicio = dDataInicio;
						}

						if (dtAGD["AGDDTF"].ToString() != "")
						{
							// Initial value only; every branch below assigns dDataFim.
							DateTime dDataFim = DateTime.Now;

							if (dtAGD["AGDHRF"].ToString() != "")
							{
								dDataFim = cConversions.sysMSSDateTimeToDateTime(dtAGD["AGDDTF"].ToString() + dtAGD["AGDHRF"].ToString());
							}
							else
							{
								// Verifica se vem a hora fim vazia mas com a hora inicio prenchida. Caso a segunda seja menor gera uma datetime a 30 minutos
								if (string.Compare(dtAGD["AGDHRI"].ToString(), dtAGD["AGDHRF"].ToString()) > 0)
								{
									// AGDDTF + AGDHRI + 30 minutos
									dDataFim = cConversions.sysMSSDateTimeToDateTime(dtAGD["AGDDTF"].ToString() + dtAGD["AGDHRI"].ToString()).AddMinutes(30);
								}
								else
								{
									// Reached only when both hours are empty, because with AGDHRF
									// empty the comparison above is positive for any non-empty
									// AGDHRI. For example, AGDHRI set and AGDHRF blank gives the
									// end date at the start hour plus 30 minutes.
									dDataFim = cConversions.sysMSSDateToDateTime(dtAGD["AGDDTF"].ToString());
								}
							}
							objActividade.DataFim = dDataFim;
						}
						else
						{
							// With no end date, the end is the start plus 30 minutes. If AGDDTI
							// was empty as well, DataInicio was never assigned here, so the result
							// rests on the object's initial value.
							objActividade.DataFim = objActividade.DataInicio.AddMinutes(30);
						}

						// Observations take precedence over the summary for the description; an
						// empty AGDOBS falls back to AGDDSC.
						if (dtAGD["AGDOBS"].ToString() != "")
						{
							objActividade.Descricao = dtAGD["AGDOBS"].ToString();
						}
						else
						{
							objActividade.Descricao = dtAGD["AGDDSC"].ToString();
						}

						// Status "S" or type "I" or "T" gives state "1". On this create path every
						// other row gets "0".
						if (dtAGD["AGDSTS"].ToString() == "S" || dtAGD["AGDTIP"].ToString() == "I" || dtAGD["AGDTIP"].ToString() == "T")
							objActividade.Estado = "1";
						else
							objActividade.Estado = "0";


						// On create, the salesman row supplies both owner and creator; the edit
						// path sets only Utilizador.
						objActividade.Utilizador = drCurrentSalesman["USRUtilizador"].ToString();
						objActividade.CriadoPor = drCurrentSalesman["USRUtilizador"].ToString();

						StdBECampos objCampos, objCamposCrmActividade;
						objCampos = new StdBECampos();
						objCamposCrmActividade = objActividade.CamposUtil;
						// PreencheCamposUtilizador receives a fresh collection plus the activity's
						// current one by reference. The fresh one replaces CamposUtil only when
						// the call returns true and it holds at least one item.
						if (PreencheCamposUtilizador(dtAGD, ref objCampos, ref objCamposCrmActividade, objActividade, objActividade.GetType().GetProperties(), "AGD", srv_database, sMSSProductVersion, out sMsg) && objCampos.NumItens > 0)
						{
							objActividade.CamposUtil = objCampos;
						}
						// A non-empty message from the user-field step is raised as an exception,
						// so the catch rolls back instead of saving a partial activity.
						if (sMsg != "")
						{
							throw new Exception(sMsg);
						}

						PrimaveraApp.CRM.Actividades.Actualiza(objActividade);
					}
					else
					{
						// The existing activity is looked up with the whole AGDSTP value as its
						// key.
						objActividade = PrimaveraApp.CRM.Actividades.Edita(dtAGD["AGDSTP"].ToString());

						// When nothing is found, nothing is written, yet the transaction is still
						// committed and the method reports success.
						if (objActividade != null)
						{
							//Preenche restantes propriedades
							objTipoActividade = PrimaveraApp.CRM.TiposActividade.Edita(sTipoActividade);

							if (objTipoActividade != null)
							{
								objActividade.IDTipoActividade = objTipoActividade.ID;
							}

							objActividade.Resumo = dtAGD["AGDDSC"].ToString();

							if (dtAGD["AGDCLI"].ToString() != "")
							{
								objActividade.TipoEntidadePrincipal = "C";
								String sTipo = cStrings.sysExtractString(dtAGD["AGDACL"].ToString(), 5, cStrings.sMSSSEPACL);
								String sEntidadePrincipal = dtAGD["AGDCLI"].ToString();
								if (sTipo != "P")
								{
									objActividade.TipoEntidadePrincipal = "C";
								}
								else
								{
									objActividade.TipoEntidadePrincipal = "X";
									if (sEntidadePrincipal.Substring(0, 2).ToUpper() == "P.") sEntidadePrincipal = sEntidadePrincipal.Substring(2, sEntidadePrincipal.Length - 2);
								}
								objActividade.EntidadePrincipal = sEntidadePrincipal;
							}

							if (dtAGD["AGDDTI"].ToString() != "")
							{
								DateTime dDataInicio;

								if (dtAGD["AGDHRI"].ToString() != "")
								{
									dDataInicio = cConversions.sysMSSDateTimeToDateTime(dtAGD["AGDDTI"].ToString() + dtAGD["AGDHRI"].ToString());
								}
								else
								{
									dDataInicio = cConversions.sysMSSDateToDateTime(dtAGD["AGDDTI"].ToString());
								}
								objActividade.DataInicio = dDataInicio;
							}

							if (dtAGD["AGDDTF"].ToString() != "")
							{
								DateTime dDataFim = DateTime.Now;

								if (dtAGD["AGDHRF"].ToString() != "")
								{
									dDataFim = cConversions.sysMSSDateTimeToDateTime(dtAGD["AGDDTF"].ToString() + dtAGD["AGDHRF"].ToString());
								}
								else
								{
									// Unlike the create path, there is no
									// start-hour-plus-30-minutes fallback here: an empty end hour
									// always yields the end date alone.
									dDataFim = cConversions.sysMSSDateToDateTime(dtAGD["AGDDTF"].ToString());
								}
								objActividade.DataFim = dDataFim;
							}
							else
							{
								objActividade.DataFim = objActividade.DataInicio.AddMinutes(30);
							}


							if (dtAGD["AGDOBS"].ToString() != "")
							{
								objActividade.Descricao = dtAGD["AGDOBS"].ToString();
							}
							else
							{
								objActividade.Descricao = dtAGD["AGDDSC"].ToString();
							}

							// Creator, priority and creation date keep their loaded values; only
							// the owner is refreshed.
							objActividade.Utilizador = drCurrentSalesman["USRUtilizador"].ToString();



							StdBECampos objCampos, objCamposCrmActividade;
							objCampos = new StdBECampos();
							objCamposCrmActividade = objActividade.CamposUtil;
							if (PreencheCamposUtilizador(dtAGD, ref objCampos, ref objCamposCrmActividade, objActividade, objActividade.GetType().GetProperties(), "AGD", srv_database, sMSSProductVersion, out sMsg) && objCampos.NumItens > 0)
							{
								objActividade.CamposUtil = objCampos;
							}
							if (sMsg != "")
							{
								throw new Exception(sMsg);
							}

							// On edit the state can only be raised to "1"; an activity already in
							// another state is never reset to "0".
							if (dtAGD["AGDSTS"].ToString() == "S" || dtAGD["AGDTIP"].ToString() == "I" || dtAGD["AGDTIP"].ToString() == "T")
								objActividade.Estado = "1";

							PrimaveraApp.CRM.Actividades.Actualiza(objActividade);
						}
					}
					// Reached only if every step succeeded; an exception skips this commit and
					// goes to the rollback in the catch.
					PrimaveraApp.TerminaTransaccao();
				}
				// Clears any message left by earlier steps, so a run that reaches this line always
				// returns true.
				sMsg = "";
			}
			catch (Exception ex)
			{
				sMsg = ex.Message;

				// Rollback runs only once the transaction has started; a failure while reading the
				// parameters needs no undo.
				if (lTransactionStarted) PrimaveraApp.DesfazTransaccao();
				lTransactionStarted = false;
			}
			// Success is judged solely by an empty message.
			return (sMsg == "");
		}
		#endregion
	}
}
