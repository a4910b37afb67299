namespace ZendaTix
{
    /// <summary>
    /// A run's result: Number is the program's exit code and Message the key of its text.
    /// </summary>
    public class ErrorCode
    {
        public ErrorCode(int number, string message)
        {
            Number = number;
            Message = message;
        }

        public static ErrorCode Online { get; set; }
        public static ErrorCode ToolInstall { get; set; }

        public int Number { get; }
        public string Message { get; }
    }
}
