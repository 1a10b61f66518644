namespace X.CommLib.PublishTools
{
    // 项目发布工具
    public class PbulishCommand : PublishCommand
    {


    }
}
