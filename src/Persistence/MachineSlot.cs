namespace DSPEasyBuildings.Persistence
{
    /// <summary>
    /// 单机的"机器物品"槽位：物品 id 与数量。
    /// </summary>
    public struct MachineSlot
    {
        public int ItemId;
        public int Count;
    }
}
