/* 替身：代替 Windows 的 wininet.dll，只有程序调用的 InternetSetOption。
   这里没有 WinINet 可通知，系统代理设置已写进注册表，直接返回成功（TRUE）。
   编译为 libwininet.so 放在 NorteVo.exe 旁，Mono 把 DllImport("wininet.dll") 解析到它。 */
int InternetSetOption(void *internet, int option, void *buffer, int length)
{
    return 1;
}
