namespace X.CommLib.DataBase
{
    public interface ISqlTools
    {
    }
}
