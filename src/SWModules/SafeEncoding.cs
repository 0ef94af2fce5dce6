namespace SWModules
{
    /// <summary>
    /// Turns received bytes into chars without throwing on bytes that are not valid text, as the
    /// UTF-8 decoder does: ASCII passes through, any other byte becomes '?'.
    /// </summary>
    public static class SafeEncoding
    {
        public static char[] GetChars(byte[] bytes)
        {
            return GetChars(bytes, 0, bytes == null ? 0 : bytes.Length);
        }

        public static char[] GetChars(byte[] bytes, int index, int count)
        {
            char[] chars = new char[count];
            for (int i = 0; i < count; i++)
            {
                byte b = bytes[index + i];
                chars[i] = b < 0x80 ? (char)b : '?';
            }
            return chars;
        }
    }
}
