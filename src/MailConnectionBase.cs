/*
 * Base for mail provider connections, whose subclasses name the provider, read configuration and
 * attach to a MailService. ResolvePort gives IMAP 993 secure or 143, POP3 995 secure or 110, and
 * -1 for any other protocol.
 */
using MelnoTec.Common.Data;
using MelnoTec.Common;
using MelnoTec.Common.Expression;
using MailKit;

internal abstract class MailConnectionBase
{
    public abstract string GetProviderName();
    public abstract void Configure(IConfig config, ContextFlags protocol);
    public abstract void Attach(MailService service);

    protected int ResolvePort(ContextFlags protocol, bool secure)
    {
        switch (protocol)
        {
            case ContextFlags.IMAP:
                return secure ? 993 : 143;

            case ContextFlags.POP3:
                return secure ? 995 : 110;
        }

        return -1;
    }
}
