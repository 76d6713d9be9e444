using System;
using System.Collections.Generic;
using System.ComponentModel;

using NLog;

namespace PRIVIVAN.AlbeRix.Logging
{
    public class PRIVIVANLog
    {
        // For add-on developer usage.
        
        public string Name { get; private set; }
        public Logger NLog { get; private set; }

        public PRIVIVANLog(string name, Logger log)
        {
            Name = name;
            NLog = log;
        }

        public IList<string> GetFile()
        {
            return PRIVIVAN.AlbeRix.Logging.Log.GetLogFilePath(this);
        }

        #region Logger methods
        #region Log

        /// <summary>
        /// オブジェクトまたは文字列を指定したログVerbosityレベルで記録します。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="level">ログVerbosityレベル</param>
        /// <param name="value">オブジェクトまたはフォーマット文字列。<see cref="string.Format(System.IFormatProvider,string,object[])"/>を参照してください。 </param>
        /// <remarks>
        /// <para>常にlevel引数のVerbosityレベルでのログの記録を試みます。どの程度のログが記録されるかは
        /// NLogの設定によって異なります。</para>
        /// </remarks>
        /// <exception cref="ArgumentException"><paramref name="level"/>が<see cref="LogLevel.Off"/>。</exception>
        /// <exception cref="ArgumentNullException"><paramref name="value"/>が<see langword="null"/>。</exception>
        public void Log<T>(LogLevel level, T value)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, level, value));
        }

        /// <summary>
        /// 指定したIFormatProviderを使用してオブジェクトまたはフォーマット文字列を記録します。
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="level">Verbosityレベル</param>
        /// <param name="formatProvider">カルチャ固有のフォーマット情報を提供するIFormatProvider。 </param>
        /// <param name="value">オブジェクトまたはフォーマット文字列。<see cref="string.Format(System.IFormatProvider,string,object[])"/>を参照してください。</param>
        /// <remarks>
        /// <para>常にlevel引数のVerbosityレベルでのログの記録を試みます。どの程度のログが記録されるかは
        /// NLogの設定によって異なります。</para>
        /// </remarks>
        /// <exception cref="ArgumentException"><paramref name="level"/>が<see cref="LogLevel.Off"/>。</exception>
        /// <exception cref="ArgumentNullException"><paramref name="value"/>が<see langword="null"/>。</exception>
        public void Log<T>(LogLevel level, IFormatProvider formatProvider, T value)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, level, formatProvider, value));
        }

        /// <summary>
        /// メッセージデリゲートを呼び出して返された文字列を記録します。
        /// </summary>
        /// <param name="level">Verbosityレベル。</param>
        /// <param name="messageFunc">メッセージを返すデリゲート。</param>
        /// <remarks>
        /// <para>常にlevel引数のVerbosityレベルでのログの記録を試みます。どの程度のログが記録されるかは
        /// NLogの設定によって異なります。</para>
        /// </remarks>
        /// <exception cref="ArgumentException"><paramref name="level"/>が<see cref="LogLevel.Off"/>。</exception>
        /// <exception cref="ArgumentNullException"><paramref name="messageFunc"/>が<see langword="null"/>。</exception>
        public void Log(LogLevel level, LogMessageGenerator messageFunc)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, level, messageFunc));
        }

        /// <summary>
        /// 例外情報とメッセージを指定したログVerbosityレベルで記録します。
        /// </summary>
        /// <param name="level">Verbosityレベル。 </param>
        /// <param name="message">出力メッセージ。</param>
        /// <param name="exception">メッセージに付加する例外。</param>
        /// <remarks>
        /// <para>常にlevel引数のVerbosityレベルでのログの記録を試みます。どの程度のログが記録されるかは
        /// NLogの設定によって異なります。</para>
        /// </remarks>
        /// <exception cref="ArgumentException"><paramref name="level"/>が<see cref="LogLevel.Off"/>。</exception>
        /// <exception cref="ArgumentNullException"><paramref name="message"/>が<see langword="null"/>。</exception>
        public void LogException(LogLevel level, [Localizable(false)] string message, Exception exception)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, level, message, exception));
        }

        public void Log(LogLevel level, IFormatProvider formatProvider, [Localizable(false)] string message, params object[] args)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, level, formatProvider, message, args));
        }

        /// <summary>
        /// 指定したVerbosityレベルで文字列を記録します。
        /// </summary>
        /// <param name="level">Verbosityレベル。 </param>
        /// <param name="message">記録するメッセージ。</param>
        /// <remarks>
        /// <para>常にlevel引数のVerbosityレベルでのログの記録を試みます。どの程度のログが記録されるかは
        /// NLogの設定によって異なります。</para>
        /// </remarks>
        /// <exception cref="ArgumentException"><paramref name="level"/>が<see cref="LogLevel.Off"/>。</exception>
        /// <exception cref="ArgumentNullException"><paramref name="message"/>が<see langword="null"/>。</exception>
        public void Log(LogLevel level, [Localizable(false)] string message)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, level, message));
        }

        /// <summary>
        /// オブジェクトまたは文字列を指定したVerbosityレベルで記録します。
        /// </summary>
        /// <param name="level">Verbosityレベル。 </param>
        /// <param name="message">オブジェクトまたはフォーマット文字列。<see cref="string.Format(string,object[])"/>を参照してください。</param>
        /// <param name="args">フォーマット対象に含まれるCLI形式のパラメータ。</param>
        /// <remarks>
        /// <para>常にlevel引数のVerbosityレベルでのログの記録を試みます。どの程度のログが記録されるかは
        /// NLogの設定によって異なります。</para>
        /// </remarks>
        /// <exception cref="ArgumentException"><paramref name="level"/>が<see cref="LogLevel.Off"/>。</exception>
        /// <exception cref="ArgumentNullException"><paramref name="message"/>が<see langword="null"/>。</exception>
        public void Log(LogLevel level, [Localizable(false)] string message, params object[] args)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, level, message, args));
        }

        /// <summary>
        /// 指定したIFormatProviderを使用して文字列を指定したログのVerbosityで記録します。
        /// </summary>
        /// <typeparam name="TArgument"></typeparam>
        /// <param name="level">Verbosityレベル。 </param>
        /// <param name="formatProvider">カルチャ固有のフォーマット情報を提供するIFormatProvider。 </param>
        /// <param name="message">オブジェクトまたはフォーマット文字列。<see cref="String.Format(System.IFormatProvider,string,object[])"/>を参照してください。</param>
        /// <param name="argument">フォーマット対象のパラメータ。</param>
        /// <remarks>
        /// <para>常にlevel引数のVerbosityレベルでのログの記録を試みます。どの程度のログが記録されるかは
        /// NLogの設定によって異なります。</para>
        /// </remarks>
        /// <exception cref="ArgumentException"><paramref name="level"/>が<see cref="LogLevel.Off"/>。</exception>
        /// <exception cref="ArgumentNullException"><paramref name="message"/>が<see langword="null"/>。</exception>
        public void Log<TArgument>(LogLevel level, IFormatProvider formatProvider, [Localizable(false)] string message, TArgument argument)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, level, formatProvider, message, argument));
        }

        /// <summary>
        /// オブジェクトまたは文字列を指定したログのVerbosityレベルで記録します。
        /// </summary>
        /// <typeparam name="TArgument"></typeparam>
        /// <param name="level">ログのVerbosityレベル。</param>
        /// <param name="message">オブジェクトまたはフォーマット文字列。<see cref="String.Format(System.IFormatProvider,string,object[])"/>を参照してください。 </param>
        /// <param name="argument">フォーマット対象のパラメータ。</param>
        /// <remarks>
        /// <para>常にlevel引数のVerbosityレベルでのログの記録を試みます。どの程度のログが記録されるかは
        /// NLogの設定によって異なります。</para>
        /// </remarks>
        /// <exception cref="ArgumentException"><paramref name="level"/>が<see cref="LogLevel.Off"/>。</exception>
        /// <exception cref="ArgumentNullException"><paramref name="message"/>が<see langword="null"/>。</exception>
        public void Log<TArgument>(LogLevel level, [Localizable(false)] string message, TArgument argument)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, level, message, argument));
        }

        /// <summary>
        /// 指定したIFormatProviderを使用して文字列を指定したログのVerbosityで記録します。
        /// </summary>
        /// <typeparam name="TArgument1"></typeparam>
        /// <typeparam name="TArgument2"></typeparam>
        /// <param name="level">Verbosityレベル。 </param>
        /// <param name="formatProvider">カルチャ固有のフォーマット情報を提供するIFormatProvider。</param>
        /// <param name="message">オブジェクトまたはフォーマット文字列。<see cref="String.Format(System.IFormatProvider,string,object[])"/>を参照してください。</param>
        /// <param name="argument1">フォーマット対象のパラメータ。</param>
        /// <param name="argument2">フォーマット対象のパラメータ。</param>
        /// <remarks>
        /// <para>常にlevel引数のVerbosityレベルでのログの記録を試みます。どの程度のログが記録されるかは
        /// NLogの設定によって異なります。</para>
        /// </remarks>
        /// <exception cref="ArgumentException"><paramref name="level"/>が<see cref="LogLevel.Off"/>。</exception>
        /// <exception cref="ArgumentNullException"><paramref name="message"/>が<see langword="null"/>。</exception>
        public void Log<TArgument1, TArgument2>(LogLevel level, IFormatProvider formatProvider, [Localizable(false)] string message, TArgument1 argument1, TArgument2 argument2)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, level, formatProvider, message, argument1, argument2));
        }

        /// <summary>
        /// オブジェクトまたは文字列をログVerbosityレベルで記録します。
        /// </summary>
        /// <typeparam name="TArgument1"></typeparam>
        /// <typeparam name="TArgument2"></typeparam>
        /// <param name="level">ログのverbosityレベル。</param>
        /// <param name="message">オブジェクトまたはフォーマット文字列。 <see cref="String.Format(System.IFormatProvider,string,object[])"/>を参照してください。</param>
        /// <param name="argument1">フォーマット対象のパラメータ。 </param>
        /// <param name="argument2">フォーマット対象のパラメータ。</param>
        /// <remarks>
        /// <para>常にlevel引数のVerbosityレベルでのログの記録を試みます。どの程度のログが記録されるかは
        /// NLogの設定によって異なります。</para>
        /// </remarks>
        /// <exception cref="ArgumentException"><paramref name="level"/>が<see cref="LogLevel.Off"/>。</exception>
        /// <exception cref="ArgumentNullException"><paramref name="message"/>が<see langword="null"/>。</exception>
        public void Log<TArgument1, TArgument2>(LogLevel level, [Localizable(false)] string message, TArgument1 argument1, TArgument2 argument2)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, level, message, argument1, argument2));
        }

        /// <summary>
        /// 指定したIFormatProviderを使用して文字列を指定したVerbosityのログで記録します。
        /// </summary>
        /// <typeparam name="TArgument1"></typeparam>
        /// <typeparam name="TArgument2"></typeparam>
        /// <typeparam name="TArgument3"></typeparam>
        /// <param name="level">ログのVerbosityレベル。</param>
        /// <param name="formatProvider">カルチャ固有のフォーマット情報を提供するIFormatProvider。</param>
        /// <param name="message">オブジェクトまたはフォーマット文字列。<see cref="string.Format(System.IFormatProvider,string,object[])"/>を参照してください。</param>
        /// <param name="argument1">フォーマット対象のパラメータ。</param>
        /// <param name="argument2">フォーマット対象のパラメータ。</param>
        /// <param name="argument3">フォーマット対象のパラメータ。</param>
        /// <remarks>
        /// <para>常にlevel引数のVerbosityレベルでのログの記録を試みます。どの程度のログが記録されるかは
        /// NLogの設定によって異なります。</para>
        /// </remarks>
        /// <exception cref="ArgumentException"><paramref name="level"/>が<see cref="LogLevel.Off"/>。</exception>
        /// <exception cref="ArgumentNullException"><paramref name="message"/>が<see langword="null"/>。</exception>
        public void Log<TArgument1, TArgument2, TArgument3>(LogLevel level, IFormatProvider formatProvider, [Localizable(false)] string message, TArgument1 argument1, TArgument2 argument2, TArgument3 argument3)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, level, formatProvider, message, argument1, argument2, argument3));
        }

        /// <summary>
        /// オブジェクトまたは文字列を指定したログVerbosityレベルで記録します。
        /// </summary>
        /// <typeparam name="TArgument1"></typeparam>
        /// <typeparam name="TArgument2"></typeparam>
        /// <typeparam name="TArgument3"></typeparam>
        /// <param name="level">ログのverbosityレベル。</param>
        /// <param name="message">オブジェクトまたはフォーマット文字列。<see cref="String.Format(System.IFormatProvider,string,object[])"/>を参照してください。</param>
        /// <param name="argument1">フォーマット対象のパラメータ。</param>
        /// <param name="argument2">フォーマット対象のパラメータ。</param>
        /// <param name="argument3">フォーマット対象のパラメータ。</param>
        /// <remarks>
        /// <para>常にlevel引数のVerbosityレベルでのログの記録を試みます。どの程度のログが記録されるかは
        /// NLogの設定によって異なります。</para>
        /// </remarks>
        /// <exception cref="ArgumentException"><paramref name="level"/>が<see cref="LogLevel.Off"/>。</exception>
        /// <exception cref="ArgumentNullException"><paramref name="message"/>が<see langword="null"/>。</exception>
        public void Log<TArgument1, TArgument2, TArgument3>(LogLevel level, [Localizable(false)] string message, TArgument1 argument1, TArgument2 argument2, TArgument3 argument3)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, level, message, argument1, argument2, argument3));
        }

        #endregion
        #region Trace

        /// <summary>
        /// Writes the diagnostic message at the <c>Trace</c> level.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value"><see langword="string"/> to be written.</param>
        public void Trace<T>(T value)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Trace, value));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Trace</c> level.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="formatProvider">An IFormatProvider that supplies culture-specific formatting information.</param>
        /// <param name="value"><see langword="string"/> to be written.</param>
        public void Trace<T>(IFormatProvider formatProvider, T value)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Trace, formatProvider, value));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Trace</c> level.
        /// </summary>
        /// <param name="messageFunc">A <see langword="string"/> returning delegate.</param>
        public void Trace(LogMessageGenerator messageFunc)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Trace, messageFunc));
        }

        /// <summary>
        /// Writes the diagnostic message and exception at the <c>Trace</c> level.
        /// </summary>
        /// <param name="message">A <see langword="string"/> to be written.</param>
        /// <param name="exception">An exception to be logged.</param>
        public void TraceException([Localizable(false)] string message, Exception exception)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Trace, message, exception));
        }


        /// <summary>
        /// Writes the diagnostic message at the <c>Trace</c> level.
        /// </summary>
        /// <param name="formatProvider">An IFormatProvider that supplies culture-specific formatting information.</param>
        /// <param name="message">A <see langword="string"/> with format items to be written.</param>
        /// <param name="args">Arguments to format.</param>
        public void Trace(IFormatProvider formatProvider, [Localizable(false)] string message, params object[] args)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Trace, formatProvider, message, args));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Trace</c> level.
        /// </summary>
        /// <param name="message">A <see langword="string"/> to be written.</param>
        public void Trace([Localizable(false)] string message)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Trace, message));
        }


        /// <summary>
        /// Writes the diagnostic message at the <c>Trace</c> level.
        /// </summary>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="args">Arguments to format.</param>
        public void Trace([Localizable(false)] string message, params object[] args)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Trace, message, args));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Trace</c> level.
        /// </summary>
        /// <typeparam name="TArgument"></typeparam>
        /// <param name="formatProvider">An IFormatProvider that supplies culture-specific formatting information.</param>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="argument">The argument to format.</param>
        public void Trace<TArgument>(IFormatProvider formatProvider, [Localizable(false)] string message, TArgument argument)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Trace, formatProvider, message, argument));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Trace</c> level.
        /// </summary>
        /// <typeparam name="TArgument"></typeparam>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="argument">The argument to format.</param>
        public void Trace<TArgument>([Localizable(false)] string message, TArgument argument)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Trace, message, argument));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Trace</c> level.
        /// </summary>
        /// <typeparam name="TArgument1"></typeparam>
        /// <typeparam name="TArgument2"></typeparam>
        /// <param name="formatProvider">An IFormatProvider that supplies culture-specific formatting information.</param>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="argument1">The first argument to format.</param>
        /// <param name="argument2">The second argument to format.</param>
        public void Trace<TArgument1, TArgument2>(IFormatProvider formatProvider, [Localizable(false)] string message, TArgument1 argument1, TArgument2 argument2)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Trace, formatProvider, message, argument1, argument2));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Trace</c> level.
        /// </summary>
        /// <typeparam name="TArgument1"></typeparam>
        /// <typeparam name="TArgument2"></typeparam>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="argument1">The first argument to format.</param>
        /// <param name="argument2">The second argument to format.</param>
        public void Trace<TArgument1, TArgument2>([Localizable(false)] string message, TArgument1 argument1, TArgument2 argument2)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Trace, message, argument1, argument2));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Trace</c> level.
        /// </summary>
        /// <typeparam name="TArgument1"></typeparam>
        /// <typeparam name="TArgument2"></typeparam>
        /// <typeparam name="TArgument3"></typeparam>
        /// <param name="formatProvider">An IFormatProvider that supplies culture-specific formatting information.</param>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="argument1">The first argument to format.</param>
        /// <param name="argument2">The second argument to format.</param>
        /// <param name="argument3">The third argument to format.</param>
        public void Trace<TArgument1, TArgument2, TArgument3>(IFormatProvider formatProvider, [Localizable(false)] string message, TArgument1 argument1, TArgument2 argument2, TArgument3 argument3)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Trace, formatProvider, message, argument1, argument2, argument3));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Trace</c> level.
        /// </summary>
        /// <typeparam name="TArgument1"></typeparam>
        /// <typeparam name="TArgument2"></typeparam>
        /// <typeparam name="TArgument3"></typeparam>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="argument1">The first argument to format.</param>
        /// <param name="argument2">The second argument to format.</param>
        /// <param name="argument3">The third argument to format.</param>
        public void Trace<TArgument1, TArgument2, TArgument3>([Localizable(false)] string message, TArgument1 argument1, TArgument2 argument2, TArgument3 argument3)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Trace, message, argument1, argument2, argument3));
        }
        #endregion
        #region Debug

        /// <summary>
        /// Writes the diagnostic message at the <c>Debug</c> level.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value"><see langword="string"/> to be written.</param>
        public void Debug<T>(T value)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Debug, value));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Debug</c> level.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="formatProvider">An IFormatProvider that supplies culture-specific formatting information.</param>
        /// <param name="value"><see langword="string"/> to be written.</param>
        public void Debug<T>(IFormatProvider formatProvider, T value)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Debug, formatProvider, value));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Debug</c> level.
        /// </summary>
        /// <param name="messageFunc">A <see langword="string"/> returning delegate.</param>
        public void Debug(LogMessageGenerator messageFunc)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Debug, messageFunc));
        }

        /// <summary>
        /// Writes the diagnostic message and exception at the <c>Debug</c> level.
        /// </summary>
        /// <param name="message">A <see langword="string"/> to be written.</param>
        /// <param name="exception">An exception to be logged.</param>
        public void DebugException([Localizable(false)] string message, Exception exception)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Debug, message, exception));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Debug</c> level.
        /// </summary>
        /// <param name="formatProvider">An IFormatProvider that supplies culture-specific formatting information.</param>
        /// <param name="message">A <see langword="string"/> with format items to be written.</param>
        /// <param name="args">Arguments to format.</param>
        public void Debug(IFormatProvider formatProvider, [Localizable(false)] string message, params object[] args)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Debug, formatProvider, message, args));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Debug</c> level.
        /// </summary>
        /// <param name="message">A <see langword="string"/> to be written.</param>
        public void Debug([Localizable(false)] string message)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Debug, message));
        }


        /// <summary>
        /// Writes the diagnostic message at the <c>Debug</c> level.
        /// </summary>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="args">Arguments to format.</param>
        public void Debug([Localizable(false)] string message, params object[] args)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Debug, message, args));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Debug</c> level.
        /// </summary>
        /// <typeparam name="TArgument"></typeparam>
        /// <param name="formatProvider">An IFormatProvider that supplies culture-specific formatting information.</param>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="argument">The argument to format.</param>
        public void Debug<TArgument>(IFormatProvider formatProvider, [Localizable(false)] string message, TArgument argument)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Debug, formatProvider, message, argument));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Debug</c> level.
        /// </summary>
        /// <typeparam name="TArgument"></typeparam>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="argument">The argument to format.</param>
        public void Debug<TArgument>([Localizable(false)] string message, TArgument argument)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Debug, message, argument));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Debug</c> level.
        /// </summary>
        /// <typeparam name="TArgument1"></typeparam>
        /// <typeparam name="TArgument2"></typeparam>
        /// <param name="formatProvider">An IFormatProvider that supplies culture-specific formatting information.</param>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="argument1">The first argument to format.</param>
        /// <param name="argument2">The second argument to format.</param>
        public void Debug<TArgument1, TArgument2>(IFormatProvider formatProvider, [Localizable(false)] string message, TArgument1 argument1, TArgument2 argument2)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Debug, formatProvider, message, argument1, argument2));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Debug</c> level.
        /// </summary>
        /// <typeparam name="TArgument1"></typeparam>
        /// <typeparam name="TArgument2"></typeparam>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="argument1">The first argument to format.</param>
        /// <param name="argument2">The second argument to format.</param>
        public void Debug<TArgument1, TArgument2>([Localizable(false)] string message, TArgument1 argument1, TArgument2 argument2)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Debug, message, argument1, argument2));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Debug</c> level.
        /// </summary>
        /// <typeparam name="TArgument1"></typeparam>
        /// <typeparam name="TArgument2"></typeparam>
        /// <typeparam name="TArgument3"></typeparam>
        /// <param name="formatProvider">An IFormatProvider that supplies culture-specific formatting information.</param>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="argument1">The first argument to format.</param>
        /// <param name="argument2">The second argument to format.</param>
        /// <param name="argument3">The third argument to format.</param>
        public void Debug<TArgument1, TArgument2, TArgument3>(IFormatProvider formatProvider, [Localizable(false)] string message, TArgument1 argument1, TArgument2 argument2, TArgument3 argument3)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Debug, formatProvider, message, argument1, argument2, argument3));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Debug</c> level.
        /// </summary>
        /// <typeparam name="TArgument1"></typeparam>
        /// <typeparam name="TArgument2"></typeparam>
        /// <typeparam name="TArgument3"></typeparam>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="argument1">The first argument to format.</param>
        /// <param name="argument2">The second argument to format.</param>
        /// <param name="argument3">The third argument to format.</param>
        public void Debug<TArgument1, TArgument2, TArgument3>([Localizable(false)] string message, TArgument1 argument1, TArgument2 argument2, TArgument3 argument3)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Debug, message, argument1, argument2, argument3));
        }
        #endregion
        #region Info

        /// <summary>
        /// Writes the diagnostic message at the <c>Info</c> level.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value"><see langword="string"/> to be written.</param>
        public void Info<T>(T value)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Info, value));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Info</c> level.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="formatProvider">An IFormatProvider that supplies culture-specific formatting information.</param>
        /// <param name="value"><see langword="string"/> to be written.</param>
        public void Info<T>(IFormatProvider formatProvider, T value)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Info, formatProvider, value));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Info</c> level.
        /// </summary>
        /// <param name="messageFunc">A <see langword="string"/> returning delegate.</param>
        public void Info(LogMessageGenerator messageFunc)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Info, messageFunc));
        }

        /// <summary>
        /// Writes the diagnostic message and exception at the <c>Info</c> level.
        /// </summary>
        /// <param name="message">A <see langword="string"/> to be written.</param>
        /// <param name="exception">An exception to be logged.</param>
        public void InfoException([Localizable(false)] string message, Exception exception)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Info, message, exception));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Info</c> level.
        /// </summary>
        /// <param name="formatProvider">An IFormatProvider that supplies culture-specific formatting information.</param>
        /// <param name="message">A <see langword="string"/> with format items to be written.</param>
        /// <param name="args">Arguments to format.</param>
        public void Info(IFormatProvider formatProvider, [Localizable(false)] string message, params object[] args)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Info, formatProvider, message, args));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Info</c> level.
        /// </summary>
        /// <param name="message">A <see langword="string"/> to be written.</param>
        public void Info([Localizable(false)] string message)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Info, message));
        }


        /// <summary>
        /// Writes the diagnostic message at the <c>Info</c> level.
        /// </summary>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="args">Arguments to format.</param>
        public void Info([Localizable(false)] string message, params object[] args)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Info, message, args));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Info</c> level.
        /// </summary>
        /// <typeparam name="TArgument"></typeparam>
        /// <param name="formatProvider">An IFormatProvider that supplies culture-specific formatting information.</param>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="argument">The argument to format.</param>
        public void Info<TArgument>(IFormatProvider formatProvider, [Localizable(false)] string message, TArgument argument)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Info, formatProvider, message, argument));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Info</c> level.
        /// </summary>
        /// <typeparam name="TArgument"></typeparam>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="argument">The argument to format.</param>
        public void Info<TArgument>([Localizable(false)] string message, TArgument argument)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Info, message, argument));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Info</c> level.
        /// </summary>
        /// <typeparam name="TArgument1"></typeparam>
        /// <typeparam name="TArgument2"></typeparam>
        /// <param name="formatProvider">An IFormatProvider that supplies culture-specific formatting information.</param>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="argument1">The first argument to format.</param>
        /// <param name="argument2">The second argument to format.</param>
        public void Info<TArgument1, TArgument2>(IFormatProvider formatProvider, [Localizable(false)] string message, TArgument1 argument1, TArgument2 argument2)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Info, formatProvider, message, argument1, argument2));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Info</c> level.
        /// </summary>
        /// <typeparam name="TArgument1"></typeparam>
        /// <typeparam name="TArgument2"></typeparam>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="argument1">The first argument to format.</param>
        /// <param name="argument2">The second argument to format.</param>
        public void Info<TArgument1, TArgument2>([Localizable(false)] string message, TArgument1 argument1, TArgument2 argument2)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Info, message, argument1, argument2));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Info</c> level.
        /// </summary>
        /// <typeparam name="TArgument1"></typeparam>
        /// <typeparam name="TArgument2"></typeparam>
        /// <typeparam name="TArgument3"></typeparam>
        /// <param name="formatProvider">An IFormatProvider that supplies culture-specific formatting information.</param>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="argument1">The first argument to format.</param>
        /// <param name="argument2">The second argument to format.</param>
        /// <param name="argument3">The third argument to format.</param>
        public void Info<TArgument1, TArgument2, TArgument3>(IFormatProvider formatProvider, [Localizable(false)] string message, TArgument1 argument1, TArgument2 argument2, TArgument3 argument3)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Info, formatProvider, message, argument1, argument2, argument3));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Info</c> level.
        /// </summary>
        /// <typeparam name="TArgument1"></typeparam>
        /// <typeparam name="TArgument2"></typeparam>
        /// <typeparam name="TArgument3"></typeparam>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="argument1">The first argument to format.</param>
        /// <param name="argument2">The second argument to format.</param>
        /// <param name="argument3">The third argument to format.</param>
        public void Info<TArgument1, TArgument2, TArgument3>([Localizable(false)] string message, TArgument1 argument1, TArgument2 argument2, TArgument3 argument3)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Info, message, argument1, argument2, argument3));
        }
        #endregion
        #region Warn

        /// <summary>
        /// Writes the diagnostic message at the <c>Warn</c> level.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value"><see langword="string"/> to be written.</param>
        public void Warn<T>(T value)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Warn, value));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Warn</c> level.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="formatProvider">An IFormatProvider that supplies culture-specific formatting information.</param>
        /// <param name="value"><see langword="string"/> to be written.</param>
        public void Warn<T>(IFormatProvider formatProvider, T value)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Warn, formatProvider, value));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Warn</c> level.
        /// </summary>
        /// <param name="messageFunc">A <see langword="string"/> returning delegate.</param>
        public void Warn(LogMessageGenerator messageFunc)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Warn, messageFunc));
        }

        /// <summary>
        /// Writes the diagnostic message and exception at the <c>Warn</c> level.
        /// </summary>
        /// <param name="message">A <see langword="string"/> to be written.</param>
        /// <param name="exception">An exception to be logged.</param>
        public void WarnException([Localizable(false)] string message, Exception exception)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Warn, message, exception));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Warn</c> level.
        /// </summary>
        /// <param name="formatProvider">An IFormatProvider that supplies culture-specific formatting information.</param>
        /// <param name="message">A <see langword="string"/> with format items to be written.</param>
        /// <param name="args">Arguments to format.</param>
        public void Warn(IFormatProvider formatProvider, [Localizable(false)] string message, params object[] args)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Warn, formatProvider, message, args));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Warn</c> level.
        /// </summary>
        /// <param name="message">A <see langword="string"/> to be written.</param>
        public void Warn([Localizable(false)] string message)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Warn, message));
        }


        /// <summary>
        /// Writes the diagnostic message at the <c>Warn</c> level.
        /// </summary>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="args">Arguments to format.</param>
        public void Warn([Localizable(false)] string message, params object[] args)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Warn, message, args));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Warn</c> level.
        /// </summary>
        /// <typeparam name="TArgument"></typeparam>
        /// <param name="formatProvider">An IFormatProvider that supplies culture-specific formatting information.</param>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="argument">The argument to format.</param>
        public void Warn<TArgument>(IFormatProvider formatProvider, [Localizable(false)] string message, TArgument argument)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Warn, formatProvider, message, argument));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Warn</c> level.
        /// </summary>
        /// <typeparam name="TArgument"></typeparam>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="argument">The argument to format.</param>
        public void Warn<TArgument>([Localizable(false)] string message, TArgument argument)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Warn, message, argument));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Warn</c> level.
        /// </summary>
        /// <typeparam name="TArgument1"></typeparam>
        /// <typeparam name="TArgument2"></typeparam>
        /// <param name="formatProvider">An IFormatProvider that supplies culture-specific formatting information.</param>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="argument1">The first argument to format.</param>
        /// <param name="argument2">The second argument to format.</param>
        public void Warn<TArgument1, TArgument2>(IFormatProvider formatProvider, [Localizable(false)] string message, TArgument1 argument1, TArgument2 argument2)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Warn, formatProvider, message, argument1, argument2));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Warn</c> level.
        /// </summary>
        /// <typeparam name="TArgument1"></typeparam>
        /// <typeparam name="TArgument2"></typeparam>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="argument1">The first argument to format.</param>
        /// <param name="argument2">The second argument to format.</param>
        public void Warn<TArgument1, TArgument2>([Localizable(false)] string message, TArgument1 argument1, TArgument2 argument2)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Warn, message, argument1, argument2));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Warn</c> level.
        /// </summary>
        /// <typeparam name="TArgument1"></typeparam>
        /// <typeparam name="TArgument2"></typeparam>
        /// <typeparam name="TArgument3"></typeparam>
        /// <param name="formatProvider">An IFormatProvider that supplies culture-specific formatting information.</param>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="argument1">The first argument to format.</param>
        /// <param name="argument2">The second argument to format.</param>
        /// <param name="argument3">The third argument to format.</param>
        public void Warn<TArgument1, TArgument2, TArgument3>(IFormatProvider formatProvider, [Localizable(false)] string message, TArgument1 argument1, TArgument2 argument2, TArgument3 argument3)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Warn, formatProvider, message, argument1, argument2, argument3));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Warn</c> level.
        /// </summary>
        /// <typeparam name="TArgument1"></typeparam>
        /// <typeparam name="TArgument2"></typeparam>
        /// <typeparam name="TArgument3"></typeparam>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="argument1">The first argument to format.</param>
        /// <param name="argument2">The second argument to format.</param>
        /// <param name="argument3">The third argument to format.</param>
        public void Warn<TArgument1, TArgument2, TArgument3>([Localizable(false)] string message, TArgument1 argument1, TArgument2 argument2, TArgument3 argument3)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Warn, message, argument1, argument2, argument3));
        }
        #endregion
        #region Error

        /// <summary>
        /// Writes the diagnostic message at the <c>Error</c> level.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value"><see langword="string"/> to be written.</param>
        public void Error<T>(T value)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Error, value));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Error</c> level.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="formatProvider">An IFormatProvider that supplies culture-specific formatting information.</param>
        /// <param name="value"><see langword="string"/> to be written.</param>
        public void Error<T>(IFormatProvider formatProvider, T value)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Error, formatProvider, value));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Error</c> level.
        /// </summary>
        /// <param name="messageFunc">A <see langword="string"/> returning delegate.</param>
        public void Error(LogMessageGenerator messageFunc)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Error, messageFunc));
        }

        /// <summary>
        /// Writes the diagnostic message and exception at the <c>Error</c> level.
        /// </summary>
        /// <param name="message">A <see langword="string"/> to be written.</param>
        /// <param name="exception">An exception to be logged.</param>
        public void ErrorException([Localizable(false)] string message, Exception exception)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Error, message, exception));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Error</c> level.
        /// </summary>
        /// <param name="formatProvider">An IFormatProvider that supplies culture-specific formatting information.</param>
        /// <param name="message">A <see langword="string"/> with format items to be written.</param>
        /// <param name="args">Arguments to format.</param>
        public void Error(IFormatProvider formatProvider, [Localizable(false)] string message, params object[] args)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Error, formatProvider, message, args));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Error</c> level.
        /// </summary>
        /// <param name="message">A <see langword="string"/> to be written.</param>
        public void Error([Localizable(false)] string message)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Error, message));
        }


        /// <summary>
        /// Writes the diagnostic message at the <c>Error</c> level.
        /// </summary>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="args">Arguments to format.</param>
        public void Error([Localizable(false)] string message, params object[] args)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Error, message, args));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Error</c> level.
        /// </summary>
        /// <typeparam name="TArgument"></typeparam>
        /// <param name="formatProvider">An IFormatProvider that supplies culture-specific formatting information.</param>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="argument">The argument to format.</param>
        public void Error<TArgument>(IFormatProvider formatProvider, [Localizable(false)] string message, TArgument argument)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Error, formatProvider, message, argument));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Error</c> level.
        /// </summary>
        /// <typeparam name="TArgument"></typeparam>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="argument">The argument to format.</param>
        public void Error<TArgument>([Localizable(false)] string message, TArgument argument)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Error, message, argument));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Error</c> level.
        /// </summary>
        /// <typeparam name="TArgument1"></typeparam>
        /// <typeparam name="TArgument2"></typeparam>
        /// <param name="formatProvider">An IFormatProvider that supplies culture-specific formatting information.</param>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="argument1">The first argument to format.</param>
        /// <param name="argument2">The second argument to format.</param>
        public void Error<TArgument1, TArgument2>(IFormatProvider formatProvider, [Localizable(false)] string message, TArgument1 argument1, TArgument2 argument2)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Error, formatProvider, message, argument1, argument2));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Error</c> level.
        /// </summary>
        /// <typeparam name="TArgument1"></typeparam>
        /// <typeparam name="TArgument2"></typeparam>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="argument1">The first argument to format.</param>
        /// <param name="argument2">The second argument to format.</param>
        public void Error<TArgument1, TArgument2>([Localizable(false)] string message, TArgument1 argument1, TArgument2 argument2)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Error, message, argument1, argument2));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Error</c> level.
        /// </summary>
        /// <typeparam name="TArgument1"></typeparam>
        /// <typeparam name="TArgument2"></typeparam>
        /// <typeparam name="TArgument3"></typeparam>
        /// <param name="formatProvider">An IFormatProvider that supplies culture-specific formatting information.</param>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="argument1">The first argument to format.</param>
        /// <param name="argument2">The second argument to format.</param>
        /// <param name="argument3">The third argument to format.</param>
        public void Error<TArgument1, TArgument2, TArgument3>(IFormatProvider formatProvider, [Localizable(false)] string message, TArgument1 argument1, TArgument2 argument2, TArgument3 argument3)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Error, formatProvider, message, argument1, argument2, argument3));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Error</c> level.
        /// </summary>
        /// <typeparam name="TArgument1"></typeparam>
        /// <typeparam name="TArgument2"></typeparam>
        /// <typeparam name="TArgument3"></typeparam>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="argument1">The first argument to format.</param>
        /// <param name="argument2">The second argument to format.</param>
        /// <param name="argument3">The third argument to format.</param>
        public void Error<TArgument1, TArgument2, TArgument3>([Localizable(false)] string message, TArgument1 argument1, TArgument2 argument2, TArgument3 argument3)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Error, message, argument1, argument2, argument3));
        }
        #endregion
        #region Fatal

        /// <summary>
        /// Writes the diagnostic message at the <c>Fatal</c> level.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value"><see langword="string"/> to be written.</param>
        public void Fatal<T>(T value)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Fatal, value));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Fatal</c> level.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="formatProvider">An IFormatProvider that supplies culture-specific formatting information.</param>
        /// <param name="value"><see langword="string"/> to be written.</param>
        public void Fatal<T>(IFormatProvider formatProvider, T value)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Fatal, formatProvider, value));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Fatal</c> level.
        /// </summary>
        /// <param name="messageFunc">A <see langword="string"/> returning delegate.</param>
        public void Fatal(LogMessageGenerator messageFunc)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Fatal, messageFunc));
        }

        /// <summary>
        /// Writes the diagnostic message and exception at the <c>Fatal</c> level.
        /// </summary>
        /// <param name="message">A <see langword="string"/> to be written.</param>
        /// <param name="exception">An exception to be logged.</param>
        public void FatalException([Localizable(false)] string message, Exception exception)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Fatal, message, exception));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Fatal</c> level.
        /// </summary>
        /// <param name="formatProvider">An IFormatProvider that supplies culture-specific formatting information.</param>
        /// <param name="message">A <see langword="string"/> with format items to be written.</param>
        /// <param name="args">Arguments to format.</param>
        public void Fatal(IFormatProvider formatProvider, [Localizable(false)] string message, params object[] args)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Fatal, formatProvider, message, args));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Fatal</c> level.
        /// </summary>
        /// <param name="message">A <see langword="string"/> to be written.</param>
        public void Fatal([Localizable(false)] string message)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Fatal, message));
        }


        /// <summary>
        /// Writes the diagnostic message at the <c>Fatal</c> level.
        /// </summary>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="args">Arguments to format.</param>
        public void Fatal([Localizable(false)] string message, params object[] args)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Fatal, message, args));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Fatal</c> level.
        /// </summary>
        /// <typeparam name="TArgument"></typeparam>
        /// <param name="formatProvider">An IFormatProvider that supplies culture-specific formatting information.</param>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="argument">The argument to format.</param>
        public void Fatal<TArgument>(IFormatProvider formatProvider, [Localizable(false)] string message, TArgument argument)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Fatal, formatProvider, message, argument));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Fatal</c> level.
        /// </summary>
        /// <typeparam name="TArgument"></typeparam>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="argument">The argument to format.</param>
        public void Fatal<TArgument>([Localizable(false)] string message, TArgument argument)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Fatal, message, argument));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Fatal</c> level.
        /// </summary>
        /// <typeparam name="TArgument1"></typeparam>
        /// <typeparam name="TArgument2"></typeparam>
        /// <param name="formatProvider">An IFormatProvider that supplies culture-specific formatting information.</param>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="argument1">The first argument to format.</param>
        /// <param name="argument2">The second argument to format.</param>
        public void Fatal<TArgument1, TArgument2>(IFormatProvider formatProvider, [Localizable(false)] string message, TArgument1 argument1, TArgument2 argument2)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Fatal, formatProvider, message, argument1, argument2));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Fatal</c> level.
        /// </summary>
        /// <typeparam name="TArgument1"></typeparam>
        /// <typeparam name="TArgument2"></typeparam>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="argument1">The first argument to format.</param>
        /// <param name="argument2">The second argument to format.</param>
        public void Fatal<TArgument1, TArgument2>([Localizable(false)] string message, TArgument1 argument1, TArgument2 argument2)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Fatal, message, argument1, argument2));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Fatal</c> level.
        /// </summary>
        /// <typeparam name="TArgument1"></typeparam>
        /// <typeparam name="TArgument2"></typeparam>
        /// <typeparam name="TArgument3"></typeparam>
        /// <param name="formatProvider">An IFormatProvider that supplies culture-specific formatting information.</param>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="argument1">The first argument to format.</param>
        /// <param name="argument2">The second argument to format.</param>
        /// <param name="argument3">The third argument to format.</param>
        public void Fatal<TArgument1, TArgument2, TArgument3>(IFormatProvider formatProvider, [Localizable(false)] string message, TArgument1 argument1, TArgument2 argument2, TArgument3 argument3)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Fatal, formatProvider, message, argument1, argument2, argument3));
        }

        /// <summary>
        /// Writes the diagnostic message at the <c>Fatal</c> level.
        /// </summary>
        /// <typeparam name="TArgument1"></typeparam>
        /// <typeparam name="TArgument2"></typeparam>
        /// <typeparam name="TArgument3"></typeparam>
        /// <param name="message">A <see langword="string"/> containing format items.</param>
        /// <param name="argument1">The first argument to format.</param>
        /// <param name="argument2">The second argument to format.</param>
        /// <param name="argument3">The third argument to format.</param>
        public void Fatal<TArgument1, TArgument2, TArgument3>([Localizable(false)] string message, TArgument1 argument1, TArgument2 argument2, TArgument3 argument3)
        {
            PRIVIVAN.AlbeRix.Logging.Log.LogIt(new PRIVIVANLogInfo(Name, LogLevel.Fatal, message, argument1, argument2, argument3));
        }
        #endregion

        #endregion
    }
}
