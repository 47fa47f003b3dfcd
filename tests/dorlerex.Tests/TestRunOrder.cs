/*
 * The job tests share the mailboxes on the local servers, and a notice such as mail/arrived sums up everything that
 * arrived in one pass: test classes run one after another, so each test's own mail is all that arrives while it runs.
 */
[assembly: CollectionBehavior(DisableTestParallelization = true)]
