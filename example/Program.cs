// Does the host program's part: a back-office database with the parameters that pInitAPI reads and
// one salesman, the session, one customer written through cPrimavera.pCliente and read back.
// Usage: dotnet run --project example -- [code] [name] [tax number] [country]
using System;
using System.Data;
using System.IO;
using BasBE100;
using ErpBS100;
using MSSDatabase;
using SolsaVio;
using StdBE100;

// Defaults for code, name, tax number and country; each command-line argument given replaces the
// value at its position.
string[] valores = { "C001", "Cliente Exemplo", "500100200", "PT" };
// Copies at most four arguments, so extra ones are ignored and missing ones keep their defaults:
// with args {"C9"}, only the code becomes C9.
Array.Copy(args, valores, Math.Min(args.Length, valores.Length));

cDatabase.sBODatabase = Path.Combine(Path.GetTempPath(), "solsavio_exemplo.db");
// Deleting the file first makes every run start from empty tables, so the inserts below cannot
// collide with rows left by an earlier run.
File.Delete(cDatabase.sBODatabase);
foreach ((string sChave, string sValor) in new[] { ("CFGEmpresa", "DEMO"), ("CFGToPCUserName", "utilizador"), ("CFGToPCPassword", "segredo") })
    cDatabase.RunQuery("INSERT INTO BOParameters (PARKey, PARValue) VALUES (@chave, @valor)", ("@chave", sChave), ("@valor", sValor));
cDatabase.RunQuery("INSERT INTO BOERPMSUSR (USRUSR, USRUtilizador, USRVND) VALUES (@usr, @utilizador, @vnd)", ("@usr", "VND1"), ("@utilizador", "utilizador"), ("@vnd", "1"));
// Reads back the one salesman just inserted, as a whole row with all its columns, to hand to
// pCliente.
DataRow drVendedor = cDatabase.RunQuery("SELECT * FROM BOERPMSUSR").Rows[0];
ErpBS.CriaEmpresa("DEMO");

if (!cPrimavera.pInitAPI(out string sMsg))
{
    Console.WriteLine(sMsg);
    return 1;
}

DataTable dtCLI = new DataTable("CLI");
foreach (string sColuna in "CLIACL CLICOD CLICPT CLICVD CLIDTC CLIEML CLIFAX CLIHRC CLILOC CLIMOR CLINCT CLINM2 CLINOM CLIOBS CLIPAI CLIPRC CLIREQ CLITDC CLITEL CLITIP CLITLM CLIZON".Split(' '))
    dtCLI.Columns.Add(sColuna).DefaultValue = "";
DataRow drCLI = dtCLI.NewRow();
drCLI["CLITIP"] = "C";
drCLI["CLICOD"] = valores[0];
drCLI["CLINOM"] = valores[1];
drCLI["CLINCT"] = valores[2];
drCLI["CLIPAI"] = valores[3];
drCLI["CLIPRC"] = "1";
drCLI["CLITDC"] = "0";
drCLI["CLICVD"] = "1";
dtCLI.Rows.Add(drCLI);

bool bOk = cPrimavera.pCliente(drCLI, drVendedor, null, "10", out sMsg);
if (bOk)
{
    // A second session, opened with the company and credentials stored above, reads the customer
    // back by code to show what pCliente wrote.
    ErpBS erp = new ErpBS();
    erp.AbreEmpresaTrabalho(StdBETipos.EnumTipoPlataforma.tpEmpresarial, "DEMO", "utilizador", "segredo", StdBETipos.EmunTipoLigacao.OLE, null, "DEFAULT", true);
    BasBECliente cliente = erp.Base.Clientes.Edita(valores[0]);
    Console.WriteLine("Cliente: " + cliente.Cliente);
    Console.WriteLine("Nome: " + cliente.Nome);
    Console.WriteLine("Contribuinte: " + cliente.NumContribuinte);
    Console.WriteLine("Pais: " + cliente.Pais);
    Console.WriteLine("Moeda: " + cliente.Moeda);
    Console.WriteLine("Linha de precos: " + cliente.LinhaPrecos);
}
else Console.WriteLine(sMsg);
// Runs whether or not the customer was written; the exit code then reports the outcome, 0 for
// success and 1 otherwise.
cPrimavera.pDisposeAPI();
return bOk ? 0 : 1;
