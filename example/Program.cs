// Tries the library as a calling program does: example send|session Champ=valeur ...
// Each Champ=valeur sets the public field of that name on one MailClass.
using System;
using EnvoiMail;

var m = new MailClass();
foreach (var a in args[1..])
{
    string[] cv = a.Split('=', 2);
    var champ = typeof(MailClass).GetField(cv[0]);
    champ.SetValue(m, Convert.ChangeType(cv[1], champ.FieldType));
}
if (args[0] == "send")
{
    string ret = m.SendEmail();
    Console.WriteLine(ret);
    Console.WriteLine(m.MessageBox);
    return ret == m.YesRet ? 0 : 1;
}
using var c = m.OuvreSessionSmtp();
Console.WriteLine($"Connecté: {c.IsConnected}, authentifié: {c.IsAuthenticated}, sécurisé: {c.IsSecure}");
c.Disconnect(true);
return 0;
