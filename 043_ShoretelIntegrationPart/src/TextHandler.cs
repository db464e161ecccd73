/// <summary>
/// Callback signature that receives a single string of text.
/// </summary>
internal delegate void TextHandler(string text);
