/*
 * Loads the instance configuration through the base class, then fills in entries from a second,
 * static configuration, and writes the instance file back only when something was added or
 * replaced. The constructor builds the static Configuration and hands it to MergeConfig.
 * MergeConfig walks both trees with MergeConfigNode, starting from this object as the target. The
 * recursion descends wherever both sides are IDictionary<string, object>, and a shared ref flag
 * records whether any key was written.
 */
using System.Collections.Generic;

namespace Telvevan.Core
{

    /// 混合配置类，将静态配置文件和动态配置文件结合起来。
    /// 当用户删除动态配置文件中的项时，从静态配置文件中进行恢复，这对需要按需删除动态文件中的配置项时有益；
    /// 当静态配置文件中的值为空时，该项配置将保持动态更新。
    /// 动态与静态配置文件如果有相同的Key而值不同，则动态配置文件将保持更新
    public class HybridConfigration : Configuration
    {
        public HybridConfigration(string instanceConfigFile, string staticConfigFile = null) : base(instanceConfigFile)
        {
            Configuration staticConf = new Configuration(staticConfigFile);
            MergeConfig(staticConf);
        }
        /// <summary>
        /// 将动态文件中没有的配置项从静态配置文件中恢复
        /// </summary>
        /// <param name="staticConf">静态配置文件</param>
        private void MergeConfig(IConfiguration staticConf)
        {
            bool isChanged = false;
            // The instance configuration is the root target; the merge only descends into it if it
            // is an IDictionary<string, object>.
            MergeConfigNode(staticConf, this, ref isChanged);

            // The dirty flag mirrors the merge result, so an unchanged instance file is not saved.
            IsDirty = isChanged;
            if (IsDirty)
            {
                Save();
            }
        }
        /// <summary>
        /// 比较静态配置文件和动态配置文件中的节点操作方法
        /// </summary>
        /// <param name="fromNode">静态文件节点</param>
        /// <param name="toNode">动态文件节点</param>
        /// <param name="isChanged">动态文件是否被修改</param>
        private void MergeConfigNode(object fromNode, object toNode, ref bool isChanged)
        {
            //静态 文件为空 不进行比较
            if (fromNode != null)
            {
                //动态文件节点为空，则使用静态文件节点
                if (toNode == null)
                {
                    toNode = fromNode;
                    isChanged = true;
                }
                //是字典的子节点时
                else if (toNode is IDictionary<string, object> && fromNode is IDictionary<string, object>)
                {
                    IDictionary<string, object> toDic = (IDictionary<string, object>)toNode;

                    foreach (KeyValuePair<string, object> fromKVPair in (IDictionary<string, object>)fromNode)
                    {
                        //对应节点中包含该KEY，继续替换子节点
                        if (toDic.ContainsKey(fromKVPair.Key) && toDic[fromKVPair.Key] != null)
                        {
                            MergeConfigNode(fromKVPair.Value, toDic[fromKVPair.Key], ref isChanged);
                        }
                        //对应节点中不包含该KEY或其值为空时 直接使用静态值
                        else if (!toDic.ContainsKey(fromKVPair.Key) || fromKVPair.Value != null)
                        {
                            toDic[fromKVPair.Key] = fromKVPair.Value;
                            isChanged = true;
                        }
                    }
                }
            }
        }
    }
}
