/*
 * Checks the ApiService rules that run without a host process: converting a service Response into
 * the public one, filling absent Item fields with markers, and the state TestError leaves behind.
 * Test parallelization is turned off for the whole assembly because another test kills every host
 * process and renames the host program, which would break any test running at the same time.
 */
using System;
using Xunit;
using ZpsCOMLib;
using Wcf = ZpsCOMLib.WcfService;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZpsCOMLib.Tests
{
    /// <summary>
    /// The rules of ApiService that need no host.
    /// </summary>
    public class ApiServiceTests
    {
        [Fact]
        public void ToResponseThrowsTryItAgainOnlyWhenAsked()
        {
            var api = new ApiService();
            var answer = new Wcf.Response() { Error = new Wcf.Error() { Code = Wcf.ErrorCode.TryItAgain, Message = "renewing" } };

            // With the default argument a TryItAgain answer is thrown as TryItAgainException.
            // Passing false returns it instead, as a failed Response that keeps the code and
            // message.
            Assert.Throws<TryItAgainException>(() => api.ToResponse(answer));
            var response = api.ToResponse(answer, false);
            Assert.False(response.IsOK);
            Assert.Equal(ErrorCode.TryItAgain, response.Error.Code);
            Assert.Equal("renewing", response.Error.Message);

            // Any other code is returned as a failed Response even with the default argument.
            answer.Error.Code = Wcf.ErrorCode.NotFound;
            Assert.Equal(ErrorCode.NotFound, api.ToResponse(answer).Error.Code);
        }

        [Fact]
        public void ToItemTurnsAbsentNumbersAndTimesIntoMarkers()
        {
            var item = new ApiService().ToItem(new Wcf.Item() { Id = "1", Type = Wcf.ItemType.Folder, Files = 2 });

            Assert.Equal(ItemType.Folder, item.Type);
            Assert.Equal(2, item.Files);
            // Only Files was set on the service item, so each absent number comes back as -1 and
            // each absent time as DateTime.MinValue.
            Assert.Equal(-1, item.Index);
            Assert.Equal(-1, item.Size);
            Assert.Equal(-1, item.MaxSize);
            Assert.Equal(-1, item.Folders);
            Assert.Equal(DateTime.MinValue, item.CreateTime);
            Assert.Equal(DateTime.MinValue, item.ModifyTime);
        }

        [Fact]
        public void TestErrorAnswersUnknownErrorAndMarksTheInstance()
        {
            var api = new ApiService();

            var response = api.TestError();

            Assert.Equal(ErrorCode.UnknownError, response.Error.Code);
            Assert.Equal("TestError Message", response.Error.Message);
            Assert.Contains("System.Exception: TestError Message", response.Error.Info);
            // TestError returns the error and also marks the instance: State becomes Error and
            // LastError holds the same Info text as the response.
            Assert.Equal(ServiceState.Error, api.State);
            Assert.Equal(response.Error.Info, api.LastError);
        }
    }
}
