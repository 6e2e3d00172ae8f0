namespace PhoneCrmPc.Core.Data;

public sealed partial class Repository
{
}
