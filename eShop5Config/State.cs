namespace eShop5Config
{
    /// <summary>
    /// 服务状态, as SIFunc.CheckServiceState reports it.
    /// </summary>
    public enum State
    {
        Running,
        Stop
    }
}
