namespace X.CommLib.DbTools
{
    public interface IDbTool
    {
    }
}
