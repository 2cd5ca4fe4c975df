using Xunit;

// 测试共用插件目录、用户配置与 GHCHINESE_SERVER 环境变量，不能并行
[assembly: CollectionBehavior(DisableTestParallelization = true)]
