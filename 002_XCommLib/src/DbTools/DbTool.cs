namespace X.CommLib.DbTools
{
}
